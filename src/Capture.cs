using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Kontroll
{
    // ====================================================================
    //  Capture — envoie l'écran choisi en JPEG, une image à la fois :
    //  la suivante part après l'« ack » du serveur, et seulement si
    //  l'écran a changé.
    // ====================================================================
    class Capture
    {
        private readonly Connexion cnx;
        private readonly object verrou = new object();
        private int ecran;
        private long qualite = 60;
        private volatile bool actif;
        /// <summary>
        /// True from a send until the server's "ack".
        /// </summary>
        private bool enVol;
        /// <summary>
        /// The last frame sent, compared with the next one. Null forces the next frame out.
        /// </summary>
        private Bitmap derniere;

        public Capture(Connexion cnx) { this.cnx = cnx; }

        public static int IndexPrincipal()
        {
            return Math.Max(0, Array.IndexOf(Screen.AllScreens, Screen.PrimaryScreen));
        }

        public int EcranActuel { get { return ecran; } }

        public Rectangle Zone
        {
            get { var e = Screen.AllScreens; return e[Math.Min(ecran, e.Length - 1)].Bounds; }
        }

        /// <summary>
        /// An index that names no screen changes nothing. A valid one sends the next frame even
        /// if the picture did not change.
        /// </summary>
        public void ChoisirEcran(int i)
        {
            if (i < 0 || i >= Screen.AllScreens.Length) return;
            lock (verrou) { ecran = i; Oublier(); }
        }

        public List<Dictionary<string, object>> ListeEcrans()
        {
            return Screen.AllScreens.Select(e => new Dictionary<string, object> {
                { "nom", e.DeviceName }, { "largeur", e.Bounds.Width }, { "hauteur", e.Bounds.Height }, { "principal", e.Primary } }).ToList();
        }

        // "basse", "moyenne" or "haute"; any other word keeps the current quality.
        public void Qualite(string q)
        {
            switch (q)
            {
                case "basse": qualite = 35; break;
                case "moyenne": qualite = 60; break;
                case "haute": qualite = 85; break;
            }
        }

        public void Demarrer()
        {
            lock (verrou)
            {
                if (actif) return;
                actif = true; enVol = false; Oublier();
                new Thread(Boucle) { IsBackground = true, Name = "Kontroll-capture" }.Start();
            }
        }

        public void Arreter()
        {
            lock (verrou) { actif = false; Monitor.PulseAll(verrou); }
        }

        public void Ack()
        {
            lock (verrou) { enVol = false; Monitor.PulseAll(verrou); }
        }

        void Oublier()
        {
            if (derniere != null) { derniere.Dispose(); derniere = null; }
        }

        private void Boucle()
        {
            while (true)
            {
                Rectangle zone;
                lock (verrou)
                {
                    while (actif && enVol) Monitor.Wait(verrou);
                    if (!actif) { Oublier(); return; }
                    zone = Zone;
                }
                Bitmap image = null;
                try
                {
                    image = new Bitmap(zone.Width, zone.Height, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(image))
                    {
                        g.CopyFromScreen(zone.Location, Point.Empty, zone.Size);
                        DessinerCurseur(g, zone);
                    }
                    lock (verrou)
                    {
                        // A screen switched meanwhile, or an unchanged picture, is not sent.
                        if (actif && zone == Zone && (derniere == null || !Pareilles(image, derniere))
                            && cnx.EnvoyerBinaire(Encoder(image)))
                        {
                            enVol = true;
                            Oublier();
                            derniere = image; image = null;
                        }
                    }
                }
                catch { }
                finally { if (image != null) image.Dispose(); }
                Thread.Sleep(80);
            }
        }

        byte[] Encoder(Bitmap image)
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var p = new EncoderParameters(1))
            using (var ms = new MemoryStream())
            {
                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualite);
                ms.WriteByte(1);
                image.Save(ms, jpeg, p);
                return ms.ToArray();
            }
        }

        static bool Pareilles(Bitmap a, Bitmap b)
        {
            if (a.Size != b.Size) return false;
            var r = new Rectangle(Point.Empty, a.Size);
            var da = a.LockBits(r, ImageLockMode.ReadOnly, a.PixelFormat);
            var db = b.LockBits(r, ImageLockMode.ReadOnly, b.PixelFormat);
            try { return Natif.memcmp(da.Scan0, db.Scan0, new UIntPtr((ulong)(da.Stride * a.Height))) == 0; }
            finally { a.UnlockBits(da); b.UnlockBits(db); }
        }

        /// <summary>
        /// Draws the pointer at its place in the zone. Where the cursor calls are missing or
        /// fail, the frame goes out without it.
        /// </summary>
        static void DessinerCurseur(Graphics g, Rectangle zone)
        {
            try
            {
                var ci = new Natif.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Natif.CURSORINFO)) };
                // CURSOR_SHOWING = 1.
                if (!Natif.GetCursorInfo(ref ci) || (ci.flags & 1) == 0) return;
                Natif.ICONINFO ii;
                int hx = 0, hy = 0;
                if (Natif.GetIconInfo(ci.hCursor, out ii))
                {
                    hx = ii.xHotspot; hy = ii.yHotspot;
                    if (ii.hbmMask != IntPtr.Zero) Natif.DeleteObject(ii.hbmMask);
                    if (ii.hbmColor != IntPtr.Zero) Natif.DeleteObject(ii.hbmColor);
                }
                IntPtr hdc = g.GetHdc();
                // DI_NORMAL = 3.
                try { Natif.DrawIconEx(hdc, ci.pt.X - zone.X - hx, ci.pt.Y - zone.Y - hy, ci.hCursor, 0, 0, 0, IntPtr.Zero, 3); }
                finally { g.ReleaseHdc(hdc); }
            }
            catch { }
        }
    }
}
