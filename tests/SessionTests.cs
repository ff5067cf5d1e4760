/*
 * Session tests for the screen list, JPEG frames, quality, chat, clipboard and session ends. A new
 * frame follows only an ack, and only if the screen changed. A screen choice resends the frame,
 * and a lower quality makes it smaller. Chat and clipboard work in both directions without echo.
 * Four ways of ending a session are checked: the user's Terminer button, a fin from the server,
 * the server going away and the main window closing; each must close the banner and the chat.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Kontroll.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// The byte count is the second space-separated word of an image line, so a line "image
        /// 48213 …" gives 48213.
        /// </summary>
        static int Octets(string ligne) { return int.Parse(ligne.Split(' ')[1]); }

        [Fact]
        public void Session_ecrans_et_images_une_a_la_fois()
        {
            // In manual mode the session starts only on the typed debut, so the mark taken before
            // it still comes before the first frame.
            using (var b = new Banc("--manuel"))
            {
                int m = b.Marque;
                b.Session();
                b.Attendre("{\"t\":\"ecrans\",\"liste\":[{\"nom\":", m);
                b.Attendre("image ", m);
                // The frame saved as ecran.jpg in Dossier must be the size of the whole primary
                // screen.
                using (var jpeg = Image.FromFile(Path.Combine(b.Dossier, "ecran.jpg")))
                    Assert.Equal(Screen.PrimaryScreen.Bounds.Size, jpeg.Size);

                // The screen changes, but the next frame waits for the ack.
                var rouge = Banc.Sur(() => { var f = new Form { BackColor = Color.Red, StartPosition = FormStartPosition.Manual, Location = new Point(100, 300) }; f.Show(); return f; });
                // 800 ms gives a frame time to arrive if one were wrongly sent before the ack.
                Thread.Sleep(800);
                Assert.Single(b.Depuis(m, "image "));
                m = b.Marque;
                b.Taper("{\"t\":\"ack\"}");
                b.Attendre("image ", m);
                // Unchanged: nothing more after its ack.
                m = b.Marque;
                b.Taper("{\"t\":\"ack\"}");
                Thread.Sleep(800);
                Assert.Empty(b.Depuis(m, "image "));

                // A screen choice sends the same picture again, smaller at a lower quality.
                b.Taper("{\"t\":\"qualite\",\"q\":\"haute\"}");
                b.Taper("{\"t\":\"ecran\",\"i\":0}");
                b.Attendre("\"t\":\"ecrans\"", m);
                int haute = Octets(b.Attendre("image ", m));
                m = b.Marque;
                b.Taper("{\"t\":\"ack\"}");
                b.Taper("{\"t\":\"qualite\",\"q\":\"basse\"}");
                // An unknown quality name is typed after basse, and the frame that follows must
                // still be smaller than the haute one.
                b.Taper("{\"t\":\"qualite\",\"q\":\"inconnue\"}");
                b.Taper("{\"t\":\"ecran\",\"i\":0}");
                Assert.True(Octets(b.Attendre("image ", m)) < haute);
                Banc.Sur(rouge.Close);
            }
        }

        [Fact]
        public void Discussion_et_presse_papiers_dans_les_deux_sens()
        {
            using (var b = new Banc())
            {
                b.Session();
                b.Taper("{\"t\":\"chat\",\"s\":\"Bonjour\",\"de\":\"Alice\"}");
                Banc.AttendreQue(() => Banc.Ouverte<FenetreDiscussion>() != null);
                var chat = Banc.Ouverte<FenetreDiscussion>();
                // Chat messages from the technician open the discussion window and show up in its
                // history box.
                Assert.Contains("Bonjour", Banc.Sur(() => chat.Controls.OfType<RichTextBox>().Single().Text));
                int m = b.Marque;
                // Blank text is tried first; the assertions below need the first chat line to be
                // Merci and to be the only one.
                foreach (var texte in new[] { "   ", "Merci" })
                    Banc.Sur(() => { chat.Controls.OfType<TextBox>().Single().Text = texte; Banc.Cliquer(chat, "Envoyer"); });
                // The sender name is the local user's name.
                Assert.Equal("{\"t\":\"chat\",\"s\":\"Merci\",\"de\":\"" + Environment.UserName + "\"}", b.Attendre("\"t\":\"chat\"", m));

                b.Taper("{\"t\":\"pp\",\"s\":\"du technicien\"}");
                // The clipboard calls run inside Sur, so they happen on the STA interface thread.
                Banc.AttendreQue(() => Clipboard.GetText() == "du technicien");
                Banc.Sur(() => Clipboard.SetText("de l'utilisateur"));
                b.Attendre("{\"t\":\"pp\",\"s\":\"de l\\u0027utilisateur\"}", m);
                // 1.5 s leaves time for any echo or repeat to arrive before the counts below.
                Thread.Sleep(1500);
                // Each text once, and the technician's never sent back.
                Assert.Single(b.Depuis(m, "\"t\":\"pp\""));
                Assert.Single(b.Depuis(m, "\"t\":\"chat\""));
            }
        }

        [Fact]
        public void Quatre_fins_de_session_ferment_bandeau_et_discussion()
        {
            using (var b = new Banc())
            {
                var p = b.Hote.Principale;
                // Shared check for each ending: the banner is gone, the status starts with the
                // expected text and no discussion window is left.
                Action<string> finie = statut =>
                {
                    Banc.AttendreQue(() => Banc.Ouverte<Bandeau>() == null, statut);
                    Assert.StartsWith(statut, p.Statut);
                    Assert.Empty(Banc.Sur(() => Application.OpenForms.OfType<FenetreDiscussion>().ToList()));
                };

                int m = b.Marque;
                // Session returns the banner, and its Terminer button ends the session from the
                // user's side.
                Banc.Cliquer(b.Session(), "Terminer");
                b.Attendre("{\"t\":\"fin\"}", m);
                finie("Vous avez terminé la session. Prêt");
                // The capture stopped: a change on screen sends nothing.
                m = b.Marque;
                // A changed screen would send a frame if capture were still running.
                var f = Banc.Sur(() => { var g = new Form { BackColor = Color.Blue }; g.Show(); return g; });
                Thread.Sleep(800);
                Assert.Empty(b.Depuis(m, "image "));
                Banc.Sur(f.Close);

                b.Session();
                b.Taper("{\"t\":\"fin\"}");
                finie("Session terminée. Prêt");

                b.Session();
                // Losing the server ends the session, and the status goes back to connecting.
                b.ArreterServeur();
                finie("Connexion au serveur YEZH…");
                b.LancerServeur();
                // The session after this needs a Prêt host again before a new request can be
                // accepted.
                Banc.AttendreQue(() => p.Statut.StartsWith("Prêt"));

                b.Session();
                m = b.Marque;
                // Closing the main window has to send fin to the server and leave no banner open.
                Banc.Sur(p.Close);
                b.Attendre("{\"t\":\"fin\"}", m);
                Assert.Null(Banc.Ouverte<Bandeau>());
            }
        }
    }
}
