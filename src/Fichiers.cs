using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Kontroll
{
    // ====================================================================
    //  Fichiers — transferts dans les deux sens, morceau par morceau :
    //  chaque morceau attend le « fichier-ack » du précédent.
    // ====================================================================
    class Fichiers
    {
        const int TailleMorceau = 64 * 1024;

        class Transfert
        {
            public string Nom, Chemin;
            public FileStream Flux;
            public long Taille, Fait;
        }

        private readonly Connexion cnx;
        private readonly object verrou = new object();
        private readonly Dictionary<uint, Transfert> recus = new Dictionary<uint, Transfert>();
        private readonly Dictionary<uint, Transfert> envois = new Dictionary<uint, Transfert>();
        private uint prochainFid;

        public event Action<string, string> FichierRecu;
        public event Action<string> Information;

        public Fichiers(Connexion cnx) { this.cnx = cnx; }

        // ------------------------------ réception ------------------------------
        public void Debut(uint fid, string nom, long taille)
        {
            // Only the plain file name is kept, whatever folders the sender put before it.
            nom = (nom ?? "").Split('/', '\\').Last();
            if (nom.Length == 0) nom = "fichier";
            lock (verrou)
            {
                Abandonner(recus, fid);
                try
                {
                    string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    Directory.CreateDirectory(dossier);
                    string chemin = Path.Combine(dossier, nom);
                    // A name already taken gets " (2)", " (3)"… before its extension.
                    for (int n = 2; File.Exists(chemin); n++)
                        chemin = Path.Combine(dossier, Path.GetFileNameWithoutExtension(nom) + " (" + n + ")" + Path.GetExtension(nom));
                    recus[fid] = new Transfert { Nom = nom, Chemin = chemin, Taille = taille, Flux = new FileStream(chemin, FileMode.CreateNew) };
                }
                catch { Refuser(fid, nom); }
            }
        }

        /// <summary>
        /// d is a whole binary message: type byte 2, the fid as uint32 little endian, then data.
        /// </summary>
        public void Morceau(byte[] d)
        {
            uint fid = BitConverter.ToUInt32(d, 1);
            lock (verrou)
            {
                Transfert t;
                if (!recus.TryGetValue(fid, out t)) return;
                try { t.Flux.Write(d, 5, d.Length - 5); t.Fait += d.Length - 5; }
                catch { Abandonner(recus, fid); Refuser(fid, t.Nom); return; }
            }
            cnx.EnvoyerJson(Connexion.Msg("fichier-ack", "fid", fid));
        }

        // A file that did not get all its announced bytes is deleted and refused.
        public void Fin(uint fid)
        {
            Transfert t;
            lock (verrou)
            {
                if (!recus.TryGetValue(fid, out t)) return;
                if (t.Fait != t.Taille) { Abandonner(recus, fid); Refuser(fid, t.Nom); return; }
                recus.Remove(fid);
                t.Flux.Dispose();
            }
            if (FichierRecu != null) FichierRecu(t.Nom, t.Chemin);
            cnx.EnvoyerJson(Connexion.Msg("fichier-ack", "fid", fid, "termine", true));
        }

        void Refuser(uint fid, string nom)
        {
            cnx.EnvoyerJson(Connexion.Msg("fichier-erreur", "fid", fid));
            Informer("Échec de la réception de " + nom + ".");
        }

        // ------------------------------- envoi --------------------------------
        public void Envoyer(string chemin)
        {
            string nom = Path.GetFileName(chemin);
            uint fid;
            Transfert t;
            lock (verrou)
            {
                fid = ++prochainFid;
                try { t = new Transfert { Nom = nom, Chemin = chemin, Flux = File.OpenRead(chemin) }; }
                catch { Informer("Impossible de lire " + nom + "."); return; }
                t.Taille = t.Flux.Length;
                envois[fid] = t;
            }
            cnx.EnvoyerJson(Connexion.Msg("fichier-debut", "fid", fid, "nom", nom, "taille", t.Taille));
            Suivant(fid);
        }

        // "fichier-ack" for one of our files: the next chunk, or the end once the file is whole.
        public void Acquittement(uint fid, bool termine)
        {
            if (!termine) { Suivant(fid); return; }
            Transfert t;
            lock (verrou)
            {
                if (!envois.TryGetValue(fid, out t)) return;
                envois.Remove(fid);
            }
            Informer("Fichier envoyé : " + t.Nom);
        }

        /// <summary>
        /// Sends the next chunk of an outgoing file, or "fichier-fin" after the last one.
        /// </summary>
        void Suivant(uint fid)
        {
            byte[] morceau;
            lock (verrou)
            {
                Transfert t;
                if (!envois.TryGetValue(fid, out t) || t.Flux == null) return;
                var tampon = new byte[TailleMorceau];
                int n;
                try { n = t.Flux.Read(tampon, 0, tampon.Length); }
                catch { Abandonner(envois, fid); cnx.EnvoyerJson(Connexion.Msg("fichier-erreur", "fid", fid)); Informer("Échec de l’envoi de " + t.Nom + "."); return; }
                if (n == 0)
                {
                    // Kept until the "fichier-ack" with termine, which tells that it was sent.
                    t.Flux.Dispose(); t.Flux = null;
                    morceau = null;
                }
                else
                {
                    morceau = new byte[5 + n];
                    morceau[0] = 2;
                    BitConverter.GetBytes(fid).CopyTo(morceau, 1);
                    Array.Copy(tampon, 0, morceau, 5, n);
                }
            }
            if (morceau != null) cnx.EnvoyerBinaire(morceau);
            else cnx.EnvoyerJson(Connexion.Msg("fichier-fin", "fid", fid));
        }

        // ------------------------------ abandons -------------------------------
        // The other side dropped the transfer: a partial received file is deleted.
        public void Erreur(uint fid)
        {
            string nom = null;
            lock (verrou)
            {
                foreach (var liste in new[] { recus, envois })
                {
                    Transfert t;
                    if (liste.TryGetValue(fid, out t)) { nom = t.Nom; Abandonner(liste, fid); }
                }
            }
            if (nom != null) Informer("Transfert annulé : " + nom);
        }

        public void ToutAnnuler()
        {
            lock (verrou)
            {
                foreach (var fid in recus.Keys.ToList()) Abandonner(recus, fid);
                foreach (var fid in envois.Keys.ToList()) Abandonner(envois, fid);
            }
        }

        /// <summary>
        /// Closes and forgets a transfer. A received file is deleted, since it is not whole.
        /// </summary>
        void Abandonner(Dictionary<uint, Transfert> liste, uint fid)
        {
            Transfert t;
            if (!liste.TryGetValue(fid, out t)) return;
            liste.Remove(fid);
            try
            {
                if (t.Flux != null) t.Flux.Dispose();
                if (liste == recus) File.Delete(t.Chemin);
            }
            catch { }
        }

        void Informer(string s)
        {
            if (Information != null) Information(s);
        }
    }
}
