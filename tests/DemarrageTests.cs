/*
 * Startup tests drive the host through Banc. The id announced to the server must be shown in
 * groups of three digits. The password must have six characters from a set without i, l, o, 0 and
 * 1, and the status must turn amber while the server is gone and green again once it returns.
 * Other tests check that a new password makes the old one fail and that --serveur on the command
 * line wins over kontroll.ini. The last checks that a second copy shows a message and returns
 * without a main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Kontroll.Tests
{
    public class DemarrageTests
    {
        [Fact]
        public void Accueil_puis_attente_du_serveur_et_reconnexion()
        {
            using (var b = new Banc())
            {
                var p = b.Hote.Principale;
                // The nine digits come from the server's hote line, and the window must group
                // them, so 123456789 is expected as "123 456 789".
                string id = Regex.Match(b.Attendre("\"t\":\"hote\""), "\"id\":\"(\\d{9})\"").Groups[1].Value;
                Assert.Equal(id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6), p.Id);
                Assert.Matches("^[a-hjkmnp-z2-9]{6}$", p.MotDePasse);
                Assert.Equal("Prêt : votre technicien peut se connecter.", p.Statut);
                Assert.Equal(Theme.VertVif, p.CouleurStatut);

                b.ArreterServeur();
                Banc.AttendreQue(() => p.Statut == "Connexion au serveur YEZH…");
                Assert.Equal(Theme.Ambre, p.CouleurStatut);
                // The mark is taken before the restart, so the wait matches the new hote line
                // rather than the first one.
                int m = b.Marque;
                b.LancerServeur();
                b.Attendre("\"t\":\"hote\"", m);
                Banc.AttendreQue(() => p.Statut.StartsWith("Prêt") && p.CouleurStatut == Theme.VertVif);
            }
        }

        [Fact]
        public void Nouveau_mot_de_passe_et_l_ancien_est_refuse()
        {
            using (var b = new Banc())
            {
                var p = b.Hote.Principale;
                string ancien = p.MotDePasse;
                Banc.Cliquer(p, "Nouveau");
                Assert.NotEqual(ancien, p.MotDePasse);
                b.Taper("{\"t\":\"demande\",\"sid\":\"a\",\"tech\":\"Alice\",\"mdp\":\"" + ancien + "\"}");
                b.Attendre("{\"t\":\"reponse\",\"sid\":\"a\",\"ok\":false,\"raison\":\"mdp\"}");
                // The new password must still open the consent window.
                Assert.NotNull(b.Demander("b", p.MotDePasse));
            }
        }

        [Fact]
        public void Adresse_du_serveur_par_la_ligne_de_commande_puis_le_fichier_ini()
        {
            // Two servers with no host of their own: the ini file names one, the command line
            // names the other.
            using (var ini = new Banc(avecHote: false))
            using (var ligne = new Banc(avecHote: false))
            {
                // The program runs from a copy, with kontroll.ini beside it.
                string dossier = Path.Combine(ini.Dossier, "programme");
                Directory.CreateDirectory(dossier);
                string exe = Path.Combine(dossier, "Kontroll.exe");
                // The executable is copied so that kontroll.ini can sit beside it without touching
                // the build folder.
                File.Copy(typeof(Hote).Assembly.Location, exe);
                File.WriteAllText(Path.Combine(dossier, "kontroll.ini"), "[kontroll]\nserveur=" + ini.Url + "\n");
                // The first run passes --serveur and must reach ligne even though an ini file is
                // present; the second passes nothing and must use the ini.
                foreach (var args in new[] { "--serveur=" + ligne.Url, "" })
                {
                    var programme = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false });
                    // The process is killed in both cases, so a failed wait does not leave it
                    // running for the next run.
                    try { (args == "" ? ini : ligne).Attendre("\"t\":\"hote\""); }
                    finally { programme.Kill(); programme.WaitForExit(); }
                }
                // Exactly one hote on each server shows that neither run also reached the other
                // server.
                Assert.Single(ini.Depuis(0, "\"t\":\"hote\""));
                Assert.Single(ligne.Depuis(0, "\"t\":\"hote\""));
            }
        }

        [Fact]
        public void Une_seconde_copie_dit_qu_elle_est_deja_ouverte()
        {
            // Mono's named mutexes are per process, so the first copy is this test's own mutex.
            using (new Mutex(true, @"Local\Kontroll-QS"))
            {
                // Main runs in this process on an STA thread, so the message it shows appears in
                // this process's Application.OpenForms.
                var main = typeof(Hote).Assembly.EntryPoint;
                var t = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                Form message = null;
                Banc.AttendreQue(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Kontroll")) != null);
                message.Invoke((Action)message.Close);
                // Main has to return within 5 s once its message is closed, and no main window may
                // be left.
                Assert.True(t.Join(5000));
                Assert.Null(Banc.Ouverte<FenetrePrincipale>());
            }
        }
    }
}
