/*
 * Chat window placed in the bottom-right corner of the primary work area, with a read-only history
 * above a one-line input and a send button. Pressing Enter or the button trims the input, appends
 * it locally as "Vous", then raises Envoi with the text. Recu appends an incoming message, shows
 * the window if it is hidden and flashes it. A close by the user only hides the window, so the
 * history is kept between openings. The window is also excluded from screen capture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Kontroll
{
    // Fenêtre de discussion.
    class FenetreDiscussion : FenetreK
    {
        readonly RichTextBox fil;
        readonly TextBox saisie;
        readonly Bouton btEnvoyer;

        public event Action<string> Envoi;

        public FenetreDiscussion() : base(380, 460)
        {
            Text = "Discussion — Kontroll";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;

            fil = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Fond, DetectUrls = true };
            saisie = new TextBox { BorderStyle = BorderStyle.FixedSingle };
            btEnvoyer = new Bouton("Envoyer", Bouton.Style.Principal);
            btEnvoyer.Click += (s, e) => Valider();
            // SuppressKeyPress stops the TextBox from processing the Return key itself once the
            // message has been sent.
            saisie.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Valider(); } };

            Controls.Add(fil); Controls.Add(saisie); Controls.Add(btEnvoyer);

            // fermer cache la fenêtre : la conversation reste
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Natif.ExclureDeLaCapture(Handle);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // S(16) keeps a margin from the right and bottom edges of the work area, so the window
            // sits just inside it.
            Location = new Point(wa.Right - Width - S(16), wa.Bottom - Height - S(16));
        }

        protected override void Placer()
        {
            fil.Font = Theme.Segoe(14 * k, false);
            saisie.Font = Theme.Segoe(14 * k, false);
            // At 380 by 460, the history box is 356 by 340 starting at y 60. The input row sits at
            // y 412, with the button taking the last 104 units on the right.
            fil.Bounds = R(12, 60, tailleLogique.Width - 24, tailleLogique.Height - 120);
            saisie.Bounds = R(12, tailleLogique.Height - 48, tailleLogique.Width - 124, 34);
            btEnvoyer.Bounds = R(tailleLogique.Width - 104, tailleLogique.Height - 50, 92, 36);
        }

        void Valider()
        {
            // Blank or whitespace-only input is dropped without clearing the box or raising Envoi.
            string t = saisie.Text.Trim();
            if (t.Length == 0) return;
            saisie.Clear();
            // The local copy is added before Envoi is raised. With no subscriber, the text is only
            // shown here.
            Ajouter("Vous", t, Theme.Orange);
            if (Envoi != null) Envoi(t);
        }

        public void Ajouter(string qui, string s, Color couleur)
        {
            // Moving the selection to the end first makes the colour and font settings below apply
            // to the appended header, not to existing text.
            fil.SelectionStart = fil.TextLength;
            fil.SelectionColor = couleur;
            fil.SelectionFont = Theme.Segoe(12.5f * k, true);
            fil.AppendText(qui + " · " + DateTime.Now.ToString("HH:mm") + "\n");
            // Colour and font are reset before the body, so only the header line carries the
            // sender colour and bold font.
            fil.SelectionColor = Theme.Texte;
            fil.SelectionFont = Theme.Segoe(14 * k, false);
            fil.AppendText(s + "\n\n");
            fil.ScrollToCaret();
        }

        // Message venu du correspondant : affichage + fenêtre montrée et signalée.
        public void Recu(string qui, string s)
        {
            Ajouter(qui, s, Theme.Marine);
            // The window is shown only if it is hidden; the flash signals the message either way.
            if (!Visible) Show();
            Natif.FlashWindow(Handle, true);
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            Theme.DessinerEntete(g, l, 46, "Discussion");
        }
    }
}
