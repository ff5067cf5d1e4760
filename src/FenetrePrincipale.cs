using System;
using System.Drawing;
using System.Windows.Forms;

namespace Kontroll
{
    // Fenêtre principale : identifiant, mot de passe et état de la connexion.
    class FenetrePrincipale : FenetreK
    {
        public string Id = "";
        public string MotDePasse = "";
        public string Statut = "Connexion au serveur…";
        public Color CouleurStatut = Theme.Ambre;

        /// <summary>
        /// The window never changes MotDePasse itself. A subscriber sets the new value and then
        /// calls Maj.
        /// </summary>
        public event Action NouveauMotDePasse;

        readonly Bouton btMdp;

        public FenetrePrincipale() : base(420, 330)
        {
            Text = "Kontroll QS";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            btMdp = new Bouton("Nouveau", Bouton.Style.Secondaire) { TaillePolice = 13 };
            // The click does nothing while no handler is attached to NouveauMotDePasse.
            btMdp.Click += (s, e) => { if (NouveauMotDePasse != null) NouveauMotDePasse(); };
            Controls.Add(btMdp);
        }

        protected override void Placer()
        {
            // The button is 110 wide with 24 left before the right edge (134 − 110). It sits at y
            // 176, level with the password drawn in Dessiner.
            btMdp.Bounds = R(tailleLogique.Width - 134, 176, 110, 34);
        }

        // Redessine après un changement des champs ; à appeler sur le fil de l'interface.
        public void Maj() { Invalidate(); }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            Theme.DessinerEntete(g, l, 56, "Kontroll QS");
            using (var fEtiquette = Theme.Segoe(13, false))
            using (var fValeur = Theme.Quantico(30, true))
            using (var fStatut = Theme.Segoe(13.5f, false))
            using (var encre = new SolidBrush(Theme.Texte))
            using (var gris = new SolidBrush(Theme.Gris))
            using (var pastille = new SolidBrush(CouleurStatut))
            {
                g.DrawString("Votre identifiant", fEtiquette, gris, 24, 74);
                g.DrawString(Id, fValeur, encre, 22, 92);
                g.DrawString("Mot de passe", fEtiquette, gris, 24, 158);
                g.DrawString(MotDePasse, fValeur, encre, 22, 176);
                g.FillEllipse(pastille, 24, 256, 12, 12);
                // The status wraps within l − 64, so it ends 20 before the right edge. Text that
                // goes past the 40-high rectangle is cut off.
                g.DrawString(Statut, fStatut, encre, new RectangleF(44, 252, l - 64, 40));
                g.DrawString("Donnez ces deux informations à votre technicien.", fEtiquette, gris, 24, h - 30);
            }
        }
    }
}
