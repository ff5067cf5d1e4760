/*
 * File transfer tests inside a session. A file pushed by the test server's fichier command must
 * arrive byte for byte in the user's Downloads folder; when the name is taken, the copy gets a "
 * (2)" suffix, and the banner shows the path. Files sent through the host's Fichiers object, an
 * empty one included, must reach the bench folder intact. The second test checks that a transfer
 * ending short of its announced size is answered with fichier-erreur and its partial file removed.
 * It also checks that a partial file still open is removed when the session ends.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Kontroll.Tests
{
    public class FichiersTests
    {
        static readonly string telechargements = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        static string Ecrire(string dossier, string nom, int taille)
        {
            var d = new byte[taille];
            // Seeding with the size makes the content depend only on the size, so equal sizes give
            // equal bytes.
            new Random(taille).NextBytes(d);
            string chemin = Path.Combine(dossier, nom);
            File.WriteAllBytes(chemin, d);
            return chemin;
        }

        [Fact]
        public void Fichiers_du_technicien_puis_de_l_utilisateur()
        {
            using (var b = new Banc())
            {
                var bandeau = b.Session();
                // The GUID keeps these names apart from real downloads and from earlier runs.
                string nom = "essai-" + Guid.NewGuid().ToString("N");
                string source = Ecrire(Path.GetTempPath(), nom + ".bin", 150000);
                string[] recus = { Path.Combine(telechargements, nom + ".bin"), Path.Combine(telechargements, nom + " (2).bin") };
                try
                {
                    // Three chunks each time; the second copy finds the name taken.
                    foreach (var recu in recus)
                    {
                        int m = b.Marque;
                        b.Taper("fichier " + source);
                        b.Attendre("\"termine\":true", m);
                        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(recu));
                        // The banner's last file must be this copy's own path, which for the
                        // second pass is the " (2)" name.
                        Banc.AttendreQue(() => bandeau.DernierFichier == recu);
                    }

                    // Two files from the user, one after the other, the second one empty.
                    var fichiers = (Fichiers)b.Champ(b.Hote, "fichiers");
                    string envoi = Path.Combine(b.Dossier, "envoi");
                    Directory.CreateDirectory(envoi);
                    foreach (var f in new[] { Ecrire(envoi, "a.bin", 100000), Ecrire(envoi, "vide.txt", 0) })
                    {
                        // Envoyer is called on the interface thread, and the server prints each
                        // file's path once it has written it to Dossier.
                        Banc.Sur(() => fichiers.Envoyer(f));
                        b.Attendre("fichier reçu " + Path.Combine(b.Dossier, Path.GetFileName(f)));
                        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(b.Dossier, Path.GetFileName(f))));
                    }
                    // The banner's message has to name the last file sent, the empty one.
                    Banc.AttendreQue(() => (string)b.Champ(bandeau, "message") == "Fichier envoyé : vide.txt");
                }
                finally { foreach (var f in recus.Concat(new[] { source })) File.Delete(f); }
            }
        }

        [Fact]
        public void Fichier_court_refuse_et_fichier_partiel_efface_en_fin_de_session()
        {
            using (var b = new Banc())
            {
                b.Session();
                string nom = "court-" + Guid.NewGuid().ToString("N") + ".txt", chemin = Path.Combine(telechargements, nom);
                int m = b.Marque;
                // The ../ prefix must be dropped: the asserts below look for the file directly in
                // Downloads under nom.
                b.Taper("{\"t\":\"fichier-debut\",\"fid\":7,\"nom\":\"../" + nom + "\",\"taille\":10}");
                // 10 bytes are announced and none are sent, so the file exists but is short.
                b.Synchroniser();
                Assert.True(File.Exists(chemin));
                b.Taper("{\"t\":\"fichier-fin\",\"fid\":7}");
                // The mark from before the first fichier-debut keeps this search to this
                // transfer's answer.
                b.Attendre("{\"t\":\"fichier-erreur\",\"fid\":7}", m);
                Assert.False(File.Exists(chemin));

                // Same name under a new fid, left unfinished this time, so only the end of the
                // session can remove it.
                b.Taper("{\"t\":\"fichier-debut\",\"fid\":8,\"nom\":\"" + nom + "\",\"taille\":10}");
                b.Synchroniser();
                Assert.True(File.Exists(chemin));
                b.Taper("{\"t\":\"fin\"}");
                Banc.AttendreQue(() => Banc.Ouverte<Bandeau>() == null);
                Assert.False(File.Exists(chemin));
            }
        }
    }
}
