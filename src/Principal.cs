/*
 * Starts the one-per-session Windows host and links the main window, the server connection, screen
 * capture, input injection, file transfer and clipboard sync. Hote shows a machine number and a
 * random password and answers "demande" messages: a busy host or wrong password is refused at
 * once, otherwise the user accepts or declines in a window. A session starts only on a "debut"
 * whose sid matches the one just accepted. During a session, server messages drive mouse,
 * keyboard, screen choice, chat, clipboard and files. FinSession undoes all of this whether the
 * session is ended locally, by the server or by a lost connection.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

namespace Kontroll
{
    // =====================================================================
    //  Kontroll QS — application Windows autonome, sans installation.
    //  L’ordinateur montre un numéro et un mot de passe ; le technicien
    //  demande une session, que l’utilisateur accepte ou refuse.
    // =====================================================================

    static class Programme
    {
        /// <summary>
        /// Windows Forms dialogs and the clipboard need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Natif.ActiverDpi();
            bool creee;
            // The Local\ prefix limits the name to the current logon session, so each logged-on
            // user can run one copy.
            using (var mutex = new System.Threading.Mutex(true, @"Local\Kontroll-QS", out creee))
            {
                if (!creee)
                {
                    MessageBox.Show("Kontroll QS est déjà ouvert.", "Kontroll",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Theme.Charger();

                // The server address comes from Config first, then from the last "serveur=" line
                // of kontroll.ini beside the executable, then from the command line.
                string url = Config.Serveur;
                try
                {
                    string ini = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "kontroll.ini");
                    if (File.Exists(ini))
                        foreach (var l in File.ReadAllLines(ini))
                            if (l.Trim().StartsWith("serveur=")) url = l.Trim().Substring(8).Trim();
                }
                catch { }
                // Read last, so the command line wins over the ini file.
                foreach (var a in args)
                    if (a.StartsWith("--serveur=")) url = a.Substring(10);

                var hote = new Hote(url);
                Application.Run(hote.Principale);
            }
        }
    }

    // ====================================================================
    //  L'hôte — il relie l'interface, la connexion, la capture et l'agir.
    // ====================================================================
    class Hote
    {
        public readonly FenetrePrincipale Principale;
        private readonly Connexion cnx;
        private readonly Capture capture;
        private readonly Entrees entrees;
        private readonly Fichiers fichiers;
        /// <summary>
        /// A Windows Forms timer fires on the UI thread, which is where the clipboard must be read.
        /// </summary>
        private readonly System.Windows.Forms.Timer minuteurPP = new System.Windows.Forms.Timer { Interval = 1000 };

        private readonly string id;
        private string mdp;
        /// <summary>
        /// Volatile because it is read on the connection thread, for example by the binary handler,
        /// and written on the UI thread.
        /// </summary>
        private volatile bool enSession;
        private string tech;
        /// <summary>
        /// Session id of the request shown in the consent window and still waiting for an answer.
        /// </summary>
        private string sidAttente;
        /// <summary>
        /// Set only when the user accepts; "debut" is honored only when it equals both sidAttente
        /// and the message's sid.
        /// </summary>
        private string sidAccorde;

        private FenetreAccord accord;
        private Bandeau bandeau;
        private FenetreDiscussion chat;
        /// <summary>
        /// Last clipboard text sent or received, so the poll sends only new text and does not echo
        /// back what the technician pasted.
        /// </summary>
        private string dernierPP;

        public Hote(string url)
        {
            id = CalculerId();
            mdp = NouveauMdp();

            Principale = new FenetrePrincipale();
            Principale.Id = FormaterId(id);
            Principale.MotDePasse = mdp;
            // A new password applies to the next request at once, since MdpCorrect reads mdp on
            // every check.
            Principale.NouveauMotDePasse += () => { mdp = NouveauMdp(); Principale.MotDePasse = mdp; Principale.Maj(); };

            cnx = new Connexion(url, Bonjour);
            capture = new Capture(cnx);
            // Input coordinates are mapped against the area currently captured, read through this
            // delegate on each call.
            entrees = new Entrees(() => capture.Zone);
            fichiers = new Fichiers(cnx);

            cnx.EtatChange += SurEtat;
            cnx.Message += SurMessage;
            // Binary data is used only during a session, and only packets that are longer than 5
            // bytes and start with the byte 2 are treated as file chunks.
            cnx.Binaire += d => { if (enSession && d.Length > 5 && d[0] == 2) fichiers.Morceau(d); };
            fichiers.FichierRecu += (nom, chemin) =>
                UI(() => { if (bandeau != null) { bandeau.DernierFichier = chemin; bandeau.Afficher("Fichier reçu : " + nom + "  (cliquer pour l’afficher)"); } });
            fichiers.Information += s => UI(() => { if (bandeau != null) bandeau.Afficher(s); });

            minuteurPP.Tick += (s, e) => SurveillerPressePapier();

            // ne se connecte qu'une fois à l'écran
            Principale.Shown += (s, e) => cnx.Demarrer();
            Principale.FormClosing += (s, e) =>
            {
                // Tells the server the session ended before the window closes, and ends it here
                // too, so held keys and buttons are released.
                if (enSession) { cnx.EnvoyerJson(Connexion.Msg("fin")); FinSession("Session terminée."); }
            };
        }

        // Touche l'interface depuis un autre fil, sans planter si elle n'est plus là.
        void UI(Action a)
        {
            // BeginInvoke queues the action without waiting, so the connection thread never blocks
            // on the UI; if the window is gone, the action is dropped.
            try { if (Principale.IsHandleCreated && !Principale.IsDisposed) Principale.BeginInvoke(a); }
            catch { }
        }

        /// <summary>
        /// Sent as the first message on each new connection by Connexion.Boucle.
        /// </summary>
        Dictionary<string, object> Bonjour()
        {
            return Connexion.Msg("hote",
                "id", id, "machine", Environment.MachineName, "utilisateur", Environment.UserName,
                "os", NomOs(), "version", Config.Version, "mode", "qs", "plateforme", "windows");
        }

        void SurEtat(bool ok)
        {
            UI(() =>
            {
                // A lost link ends any session before the status is redrawn, so the text below
                // always shows the idle state.
                if (!ok && enSession) FinSession("Connexion au serveur perdue.");
                if (!enSession)
                {
                    Principale.Statut = ok ? "Prêt : votre technicien peut se connecter." : "Connexion au serveur YEZH…";
                    Principale.CouleurStatut = ok ? Theme.VertVif : Theme.Ambre;
                    Principale.Maj();
                }
            });
        }

        /// <summary>
        /// Runs on the connection thread, so anything that touches windows goes through UI.
        /// </summary>
        void SurMessage(Dictionary<string, object> m)
        {
            switch (Connexion.Texte(m, "t"))
            {
                case "demande": Demande(m); break;
                case "debut":
                    // Ignores a "debut" that does not match the request the user has just
                    // accepted, such as a stale one or one for another sid.
                    if (sidAccorde == null || sidAttente != sidAccorde || Connexion.Texte(m, "sid") != sidAccorde) break;
                    sidAttente = null; sidAccorde = null; enSession = true;
                    tech = Connexion.Texte(m, "tech") ?? "Technicien";
                    // Each session starts on the primary screen, and the screen list is sent
                    // before capture begins.
                    capture.ChoisirEcran(Capture.IndexPrincipal());
                    EnvoyerEcrans();
                    capture.Demarrer();
                    UI(DebutSession);
                    break;
                case "fin":
                    sidAttente = null; sidAccorde = null;
                    UI(() => { if (accord != null) accord.Close(); if (enSession) FinSession("Session terminée."); });
                    break;
                default:
                    // Every message type below is ignored unless a session is active.
                    if (!enSession) break;
                    switch (Connexion.Texte(m, "t"))
                    {
                        case "ack": capture.Ack(); break;
                        case "souris": entrees.Souris(Connexion.Nombre(m, "x", 0), Connexion.Nombre(m, "y", 0)); break;
                        case "bouton": entrees.Bouton((int)Connexion.Nombre(m, "b", 0), Connexion.Booleen(m, "bas")); break;
                        case "molette": entrees.Molette((int)Connexion.Nombre(m, "dy", 0), (int)Connexion.Nombre(m, "dx", 0)); break;
                        case "touche": entrees.Touche(Connexion.Texte(m, "code"), Connexion.Booleen(m, "bas")); break;
                        case "texte": entrees.Texte(Connexion.Texte(m, "s")); break;
                        case "sas": cnx.EnvoyerJson(Connexion.Msg("info", "s", "Ctrl+Alt+Suppr n’est pas disponible en mode QS : il faut l’agent Kontroll installé.")); break;
                        case "ecran": capture.ChoisirEcran((int)Connexion.Nombre(m, "i", 0)); EnvoyerEcrans(); break;
                        case "qualite": capture.Qualite(Connexion.Texte(m, "q")); break;
                        case "pp":
                            {
                                string s = Connexion.Texte(m, "s");
                                // Storing the text in dernierPP first keeps SurveillerPressePapier
                                // from sending it back to the server.
                                UI(() => { dernierPP = s; try { if (!string.IsNullOrEmpty(s)) Clipboard.SetText(s); } catch { } });
                                break;
                            }
                        case "chat":
                            {
                                string s = Connexion.Texte(m, "s"), de = Connexion.Texte(m, "de") ?? tech;
                                UI(() => { if (chat != null && !string.IsNullOrEmpty(s)) chat.Recu(de, s); });
                                break;
                            }
                        case "fichier-debut": fichiers.Debut(Fid(m), Connexion.Texte(m, "nom"), (long)Connexion.Nombre(m, "taille", 0)); break;
                        case "fichier-fin": fichiers.Fin(Fid(m)); break;
                        case "fichier-ack": fichiers.Acquittement(Fid(m), Connexion.Booleen(m, "termine")); break;
                        case "fichier-erreur": fichiers.Erreur(Fid(m)); break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The number is truncated through long before becoming uint, so 42.0 gives fid 42, and a
        /// missing fid gives 0.
        /// </summary>
        static uint Fid(Dictionary<string, object> m) { return (uint)(long)Connexion.Nombre(m, "fid", 0); }

        void EnvoyerEcrans()
        {
            cnx.EnvoyerJson(Connexion.Msg("ecrans", "liste", capture.ListeEcrans(), "actuel", capture.EcranActuel));
        }

        void Demande(Dictionary<string, object> m)
        {
            string sid = Connexion.Texte(m, "sid");
            string qui = Connexion.Texte(m, "tech") ?? "Un technicien";
            // A request during an active session is refused as "occupe" without prompting the
            // user.
            if (enSession) { cnx.EnvoyerJson(Connexion.Msg("reponse", "sid", sid, "ok", false, "raison", "occupe")); return; }
            // A wrong password is refused as "mdp", also without prompting.
            if (!MdpCorrect(Connexion.Texte(m, "mdp"))) { cnx.EnvoyerJson(Connexion.Msg("reponse", "sid", sid, "ok", false, "raison", "mdp")); return; }
            // Clearing any earlier acceptance means only the newest request can lead to a session.
            sidAccorde = null;
            sidAttente = sid;
            UI(() =>
            {
                // A newer request replaces an open consent window; because sidAttente has already
                // moved on, that window's close handler sends no reply.
                if (accord != null) accord.Close();
                var f = new FenetreAccord(qui);
                accord = f;
                f.FormClosed += (s, e) =>
                {
                    // Clears the field only if it still points to this window and not to one
                    // opened after it.
                    if (accord == f) accord = null;
                    if (sidAttente != sid) return;
                    if (f.Accepte) sidAccorde = sid;
                    else sidAttente = null;
                    // An accepted request sends no reason; a declined one sends "delai" if the
                    // window timed out and "refuse" otherwise.
                    cnx.EnvoyerJson(Connexion.Msg("reponse", "sid", sid, "ok", f.Accepte,
                        "raison", f.Accepte ? null : (f.Expire ? "delai" : "refuse")));
                };
                f.Show();
            });
        }

        void DebutSession()
        {
            if (accord != null) accord.Close();
            Principale.Statut = "Session en cours avec " + tech + ".";
            Principale.CouleurStatut = Theme.Orange;
            Principale.Maj();
            // Minimizes the main window, leaving the banner and the chat window as the session
            // controls.
            Principale.WindowState = FormWindowState.Minimized;

            chat = new FenetreDiscussion();
            chat.Envoi += s => cnx.EnvoyerJson(Connexion.Msg("chat", "s", s, "de", Environment.UserName));
            bandeau = new Bandeau();
            bandeau.Tech = tech;
            bandeau.Discussion += () => { if (chat.Visible) chat.Hide(); else { chat.Show(); chat.Activate(); } };
            bandeau.EnvoyerFichier += () =>
            {
                using (var d = new OpenFileDialog { Multiselect = true, Title = "Envoyer des fichiers au technicien" })
                {
                    if (d.ShowDialog() == DialogResult.OK)
                        foreach (var p in d.FileNames) fichiers.Envoyer(p);
                }
            };
            // Tells the server before ending locally, so the technician's side also closes.
            bandeau.Terminer += () => { cnx.EnvoyerJson(Connexion.Msg("fin")); FinSession("Vous avez terminé la session."); };
            bandeau.Show();

            // presse-papiers : on amorce avec l'existant (pour ne rien renvoyer d'un coup)
            try { dernierPP = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
            minuteurPP.Start();
        }

        void FinSession(string raison)
        {
            // Clears both sids so a late "debut" cannot restart the session that just ended.
            enSession = false; sidAttente = null; sidAccorde = null;
            // Releasing every held key and button keeps a key that was down when the session ended
            // from staying down.
            capture.Arreter(); entrees.ToutRelacher(); fichiers.ToutAnnuler();
            minuteurPP.Stop();
            if (bandeau != null) { bandeau.Close(); bandeau.Dispose(); bandeau = null; }
            if (chat != null) { chat.Dispose(); chat = null; }
            Principale.WindowState = FormWindowState.Normal;
            // The "ready" suffix is added only while the server link is up.
            Principale.Statut = raison + " " + (cnx.Connecte ? "Prêt pour une nouvelle connexion." : "");
            Principale.CouleurStatut = cnx.Connecte ? Theme.VertVif : Theme.Ambre;
            Principale.Maj();
            Principale.Activate();
        }

        void SurveillerPressePapier()
        {
            if (!enSession) return;
            try
            {
                if (!Clipboard.ContainsText()) return;
                string s = Clipboard.GetText();
                if (s == dernierPP) return;
                dernierPP = s;
                // Texts over one million characters are not sent, but they are still recorded in
                // dernierPP and so are not retried on the next tick.
                if (s.Length <= 1000000) cnx.EnvoyerJson(Connexion.Msg("pp", "s", s));
            }
            catch { }
        }

        // ----------------------------- identité de poste ----------------------------
        static string CalculerId()
        {
            // The id is derived from the machine's MachineGuid, falling back to the machine name,
            // plus the user name, so it stays the same across runs for the same user.
            string graine = null;
            try
            {
                using (var baseCle = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var cle = baseCle.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (cle != null) graine = Convert.ToString(cle.GetValue("MachineGuid"));
            }
            catch { }
            if (string.IsNullOrEmpty(graine)) graine = Environment.MachineName;
            graine = graine + "|" + Environment.UserName + "|kontroll";
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(graine));
                // Takes the first 8 bytes of the SHA-256 hash as an unsigned number, in the
                // machine's byte order.
                ulong n = BitConverter.ToUInt64(h, 0);
                // The modulo and offset keep the result between 100000000 and 999999999, so it
                // always has nine digits.
                return (100000000UL + (n % 900000000UL)).ToString();
            }
        }

        /// <summary>
        /// Splits the nine digits into three groups: "123456789" becomes "123 456 789".
        /// </summary>
        static string FormaterId(string i) { return i.Substring(0, 3) + " " + i.Substring(3, 3) + " " + i.Substring(6, 3); }

        static string NouveauMdp()
        {
            // Holds 31 characters: 23 lowercase letters without i, l and o, and the digits 2 to 9.
            const string alpha = "abcdefghjkmnpqrstuvwxyz23456789";
            var octets = new byte[6];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(octets);
            var sb = new System.Text.StringBuilder();
            // Each random byte picks one character by modulo 31; for example byte 200 gives index
            // 14, which is 'r'.
            foreach (var o in octets) sb.Append(alpha[o % alpha.Length]);
            return sb.ToString();
        }

        bool MdpCorrect(string essai)
        {
            // The guess is trimmed and lowercased before comparing, so " AbC" counts as "abc"; mdp
            // itself is always lowercase letters and digits.
            var a = System.Text.Encoding.UTF8.GetBytes((essai ?? "").Trim().ToLowerInvariant());
            var b = System.Text.Encoding.UTF8.GetBytes(mdp);
            // The loop visits every byte of mdp and ORs each difference into d, so the time taken
            // does not depend on where the first mismatch falls; a length difference alone also
            // makes d nonzero.
            int d = a.Length ^ b.Length;
            for (int k = 0; k < b.Length; k++) d |= (k < a.Length ? a[k] : 0) ^ b[k];
            return d == 0;
        }

        static string NomOs()
        {
            // Any failure here, including a missing registry key, returns just "Windows".
            try
            {
                using (var baseCle = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var k = baseCle.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string nom = Convert.ToString(k.GetValue("ProductName"));
                    int build; int.TryParse(Convert.ToString(k.GetValue("CurrentBuild")), out build);
                    // When the build number is 22000 or higher, "Windows 10" in the product name
                    // is replaced with "Windows 11".
                    if (build >= 22000) nom = nom.Replace("Windows 10", "Windows 11");
                    string ver = Convert.ToString(k.GetValue("DisplayVersion"));
                    return string.IsNullOrEmpty(ver) ? nom : nom + " " + ver;
                }
            }
            catch { return "Windows"; }
        }
    }
}
