/*
 * Asks the local user to allow or refuse a remote takeover, with a 30-second countdown shown on
 * the accept button. After the dialog closes, the caller reads Accepte and Expire. Accepte is set
 * only by the accept button, and Expire only when the countdown reaches zero. Both stay false when
 * the user refuses or closes the window. The timer starts only once the form is shown and is
 * stopped and disposed on close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Kontroll
{
    // Demande d'accès, affichée sur l'écran du client.
    class FenetreAccord : FenetreK
    {
        readonly string tech;
        readonly Bouton btOui, btNon;
        public bool Accepte, Expire;
        /// <summary>
        /// Seconds left; the one-second timer takes one off per tick.
        /// </summary>
        int reste = 30;
        readonly System.Windows.Forms.Timer minuteur = new System.Windows.Forms.Timer { Interval = 1000 };

        public FenetreAccord(string tech) : base(460, 250)
        {
            this.tech = tech;
            Text = "Kontroll — demande de prise en main";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = true;

            btOui  = new Bouton("Autoriser (" + reste + ")", Bouton.Style.Principal);
            btNon  = new Bouton("Refuser", Bouton.Style.Secondaire);
            btOui.Click += (s, e) => { Accepte = true; Close(); };
            btNon.Click += (s, e) => Close();
            Controls.Add(btOui); Controls.Add(btNon);

            minuteur.Tick += (s, e) =>
            {
                reste--;
                btOui.Text = "Autoriser (" + reste + ")";
                // After 30 ticks reste reaches 0 and the dialog closes with Accepte still false,
                // so an unanswered request is never treated as accepted.
                if (reste <= 0) { Expire = true; Close(); }
            };
        }

        protected override void Placer()
        {
            // Both buttons are placed from the logical width. At 460 wide, Refuser spans 120 to
            // 260 and Autoriser spans 274 to 440, leaving a 20-unit right margin.
            btNon.Bounds = R(tailleLogique.Width - 340, 190, 140, 40);
            btOui.Bounds = R(tailleLogique.Width - 186, 190, 166, 40);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting the countdown here rather than in the constructor means no time runs out
            // before the dialog is on screen.
            minuteur.Start();
            Activate();
            Natif.SetForegroundWindow(Handle);
            Natif.FlashWindow(Handle, true);
            System.Media.SystemSounds.Asterisk.Play();
            // Focus goes to Refuser, so a stray Enter or Space refuses rather than grants access.
            btNon.Focus();
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopping here also covers a close triggered from inside the tick handler.
            minuteur.Stop(); minuteur.Dispose();
            base.OnFormClosed(e);
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            Theme.DessinerEntete(g, l, 56, "Demande de prise en main");
            using (var fTech = Theme.Segoe(15, false))
            using (var fGras = Theme.Segoe(15, true))
            using (var fTxt = Theme.Segoe(12.5f, false))
            using (var encre = new SolidBrush(Theme.Texte))
            using (var gris = new SolidBrush(Theme.Gris))
            {
                g.DrawString(tech + " (technicien VELDARA)", fGras, encre, 24, 78);
                g.DrawString("souhaite prendre le contrôle de cet ordinateur.", fTech, encre, 24, 100);
                g.DrawString("Il pourra voir votre écran et utiliser la souris et le clavier. Un bandeau restera affiché pendant la session et vous pourrez l’arrêter à tout moment.",
                    fTxt, gris, new RectangleF(24, 130, l - 48, 50));
            }
        }
    }
}
