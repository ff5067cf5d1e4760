/*
 * Checks how the host answers access requests typed into the test server. A wrong password is
 * answered with raison mdp and opens no consent window. The consent window answers refuse when its
 * Refuser button is clicked or when it is closed, and delai when its countdown runs out. The
 * second test checks that only a debut for the sid that was granted opens the session banner, and
 * that another request made while that session is open gets occupe.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Kontroll.Tests
{
    public class AccesTests
    {
        [Fact]
        public void Demande_refusee_par_mot_de_passe_bouton_fermeture_ou_delai()
        {
            using (var b = new Banc())
            {
                string mdp = b.Hote.Principale.MotDePasse;
                b.Taper("{\"t\":\"demande\",\"sid\":\"m\",\"tech\":\"Alice\",\"mdp\":\"zzzzzz\"}");
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"m\",\"ok\":false,\"raison\":\"mdp\"}");
                Assert.Null(Banc.Ouverte<FenetreAccord>());

                // Demander returns only once the consent window is visible, so the click reaches a
                // live window; Cliquer presses the first button whose text starts with Refuser.
                Banc.Cliquer(b.Demander("r", mdp), "Refuser");
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"r\",\"ok\":false,\"raison\":\"refuse\"}");

                var f = b.Demander("c", mdp);
                // A close with no choice made is expected to be answered exactly like a refusal.
                Banc.Sur(f.Close);
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"c\",\"ok\":false,\"raison\":\"refuse\"}");

                // The countdown is brought to its last second rather than waited for 30 s.
                f = b.Demander("d", mdp);
                // Setting the private countdown field to 1 lets the window's next tick end it; if
                // the field name ever changes, GetField returns null and this line throws.
                Banc.Sur(() => f.GetType().GetField("reste", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 1));
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"d\",\"ok\":false,\"raison\":\"delai\"}");
                Assert.Null(Banc.Ouverte<FenetreAccord>());
            }
        }

        [Fact]
        public void Seul_le_sid_accorde_ouvre_la_session_puis_occupe()
        {
            // With --manuel, debut messages come from the test itself, as Banc.Session also shows
            // by typing one only in that mode.
            using (var b = new Banc("--manuel"))
            {
                var f = b.Demander("s1", b.Hote.Principale.MotDePasse, "Alice");
                b.Taper("{\"t\":\"debut\",\"sid\":\"s1\",\"tech\":\"Alice\"}");
                // Without this wait the click below could be handled before the early debut, and
                // the null check further down would no longer prove that a debut arriving before
                // acceptance is ignored.
                b.Synchroniser();
                Banc.Cliquer(f, "Autoriser");
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"s1\",\"ok\":true,\"raison\":null}");
                b.Taper("{\"t\":\"debut\",\"sid\":\"autre\",\"tech\":\"Eve\"}");
                b.Synchroniser();
                // Neither the debut before the acceptance nor the one for another sid opened it.
                Assert.Null(Banc.Ouverte<Bandeau>());

                b.Taper("{\"t\":\"debut\",\"sid\":\"s1\",\"tech\":\"Alice\"}");
                Banc.AttendreQue(() => Banc.Ouverte<Bandeau>() != null);
                Assert.Equal("Alice", Banc.Ouverte<Bandeau>().Tech);

                // The password is correct here, so occupe can only come from the session that is
                // already open.
                b.Taper("{\"t\":\"demande\",\"sid\":\"s2\",\"tech\":\"Eve\",\"mdp\":\"" + b.Hote.Principale.MotDePasse + "\"}");
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"s2\",\"ok\":false,\"raison\":\"occupe\"}");
                Assert.Null(Banc.Ouverte<FenetreAccord>());
            }
        }
    }
}
