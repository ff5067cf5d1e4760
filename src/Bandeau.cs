/*
 * Shows a borderless, always-on-top strip centred at the top of the primary screen while a session
 * runs. It displays a name and a status line, plus three buttons that only raise events for the
 * owner to handle. Afficher replaces the two text lines with a temporary message and restarts a
 * seven-second timer; the timer's tick clears both the message and DernierFichier. While a file
 * path is set, a left click on the text area opens that file's folder; otherwise a left click
 * drags the strip. The window stays out of Alt+Tab, never takes focus, and is excluded from screen
 * capture once its handle exists.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Kontroll
{
    // Bandeau affiché pendant la prise en main.
    class Bandeau : FenetreK
    {
        /// <summary>
        /// Drawn in bold when no message is showing. It starts as an empty string so DrawString
        /// always gets a value.
        /// </summary>
        public string Tech = "";
        string message;
        /// <summary>
        /// Acts as a one-shot: the tick handler stops it, and Afficher restarts it so each new
        /// message gets the full 7000 ms.
        /// </summary>
        readonly System.Windows.Forms.Timer effacer = new System.Windows.Forms.Timer { Interval = 7000 };
        readonly Bouton btChat, btFichier, btFin;
        /// <summary>
        /// Set by the owner and cleared by the same tick that clears the message. While it is
        /// non-null, left clicks on the text area open its folder.
        /// </summary>
        public string DernierFichier; // chemin du dernier fichier

        public event Action Discussion;
        public event Action EnvoyerFichier;
        public event Action Terminer;

        public Bandeau() : base(640, 46)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Marine;

            btChat    = new Bouton("Discussion", Bouton.Style.Sombre);
            btFichier = new Bouton("Envoyer un fichier", Bouton.Style.Sombre);
            btFin     = new Bouton("Terminer", Bouton.Style.Principal);
            foreach (var b in new[] { btChat, btFichier, btFin })
            {
                b.TaillePolice = 12.5f;
                Controls.Add(b);
            }
            // Each event is null-checked, so a button with no subscriber does nothing when
            // clicked.
            btChat.Click    += (s, e) => { if (Discussion != null) Discussion(); };
            btFichier.Click += (s, e) => { if (EnvoyerFichier != null) EnvoyerFichier(); };
            btFin.Click     += (s, e) => { if (Terminer != null) Terminer(); };

            effacer.Tick += (s, e) => { message = null; DernierFichier = null; effacer.Stop(); Invalidate(); };

            MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // A click left of S(400) opens the folder instead of starting a drag. The return
                // keeps the drag from also starting.
                if (DernierFichier != null && e.X < S(400)) { OuvrirDossier(); return; }
                Natif.Deplacer(Handle);   // déplacer le bandeau
            };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // TOOLWINDOW : pas dans Alt+Tab. NoActivate : ne prend pas le focus.
                p.ExStyle |= 0x00000080 | 0x08000000;
                return p;
            }
        }
        /// <summary>
        /// Together with the no-activate style, this keeps the strip from taking focus away from
        /// the window that currently has it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Natif.ExclureDeLaCapture(Handle);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Example: with a work area starting at x 0 and 1920 wide, and a Width of 640, the
            // strip lands at x (1920 - 640) / 2 = 640, flush with the top.
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y);   // centré en haut
        }

        protected override void Placer()
        {
            btChat.Bounds    = R(336, 8, 92, 30);
            btFichier.Bounds = R(434, 8, 124, 30);
            btFin.Bounds     = R(564, 8, 68, 30);
        }

        public void Afficher(string m)
        {
            message = m;
            // Stopping before starting resets the countdown, so a second message within seven
            // seconds still stays up for the full period.
            effacer.Stop(); effacer.Start();
            Invalidate();
        }

        void OuvrirDossier()
        {
            // The /select switch with the quoted path opens the containing folder with the file
            // highlighted. Any failure to launch Explorer is ignored.
            try { Process.Start("explorer.exe", "/select,\"" + DernierFichier + "\""); } catch { }
        }

        protected override void Dessiner(Graphics g, float l, float h)
        {
            // liseré orange en bas et à gauche
            using (var orange = new SolidBrush(Theme.Orange))
            {
                g.FillRectangle(orange, 0, h - 3, l, 3);
                g.FillRectangle(orange, 0, 0, 5, h);
            }
            // pastille verte de session
            using (var vif = new SolidBrush(Theme.VertVif)) g.FillEllipse(vif, 18, h / 2 - 6, 10, 10);
            if (Theme.Logo != null) g.DrawImage(Theme.Logo, 36, 9, 26, 26);

            using (var fGras = Theme.Quantico(14, true))
            using (var fTxt = Theme.Segoe(12, false))
            using (var blanc = new SolidBrush(Color.White))
            using (var gris = new SolidBrush(Theme.GrisClair))
            using (var fin = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // A message replaces both text lines. It is centred vertically in a 38-unit box
                // and ends in an ellipsis if too long, while the two-line layout uses NoWrap to
                // keep each line on one row.
                if (message != null)
                    using (var n = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                        g.DrawString(message, fTxt, blanc, new RectangleF(70, 4, 258, 38), n);
                else
                {
                    g.DrawString(Tech, fGras, blanc, new RectangleF(70, 5, 258, 20), fin);
                    g.DrawString("contrôle votre ordinateur", fTxt, gris, new RectangleF(70, 24, 258, 18), fin);
                }
            }
        }
    }
}
