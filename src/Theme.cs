using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Kontroll
{
    // Couleurs, polices et logo communs à toutes les fenêtres.
    static class Theme
    {
        public static readonly Color Marine    = Color.FromArgb(16, 34, 64);
        public static readonly Color Orange    = Color.FromArgb(240, 110, 30);
        public static readonly Color VertVif   = Color.FromArgb(34, 170, 84);
        public static readonly Color Ambre     = Color.FromArgb(214, 140, 0);
        public static readonly Color Texte     = Color.FromArgb(28, 32, 40);
        public static readonly Color Gris      = Color.FromArgb(100, 108, 120);
        public static readonly Color GrisClair = Color.FromArgb(190, 198, 212);
        public static readonly Color Fond      = Color.FromArgb(246, 247, 250);

        /// <summary>
        /// Null until Charger runs, or when logo.png is missing; callers then draw no logo.
        /// </summary>
        public static Image Logo;
        /// <summary>
        /// Quantico when the machine has it installed, else Segoe UI.
        /// </summary>
        static string titres = "Segoe UI";

        public static void Charger()
        {
            // The logo ships beside the program. A missing or unreadable file leaves Logo null.
            try { Logo = Image.FromFile(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logo.png")); }
            catch { }
            try
            {
                using (var polices = new InstalledFontCollection())
                    if (polices.Families.Any(f => f.Name == "Quantico")) titres = "Quantico";
            }
            catch { }
        }

        // Sizes are in pixels, so the text follows the window's own scale and not the system's.
        public static Font Segoe(float taille, bool gras)
        {
            return new Font("Segoe UI", taille, gras ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        public static Font Quantico(float taille, bool gras)
        {
            return new Font(titres, taille, gras ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Navy band across the top of a window, with an orange line under it, the logo and the
        /// title. l and h are logical sizes.
        /// </summary>
        public static void DessinerEntete(Graphics g, float l, float h, string titre)
        {
            using (var marine = new SolidBrush(Marine)) g.FillRectangle(marine, 0, 0, l, h);
            using (var orange = new SolidBrush(Orange)) g.FillRectangle(orange, 0, h - 3, l, 3);
            float x = 16;
            if (Logo != null) { g.DrawImage(Logo, x, (h - 3 - 26) / 2, 26, 26); x += 34; }
            using (var f = Quantico(18, true))
            using (var blanc = new SolidBrush(Color.White))
            using (var centre = new StringFormat { LineAlignment = StringAlignment.Center })
                g.DrawString(titre, f, blanc, new RectangleF(x, 0, l - x - 12, h - 3), centre);
        }
    }
}
