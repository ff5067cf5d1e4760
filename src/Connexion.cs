/*
 * Keeps one WebSocket link to the server alive from a background thread, reconnecting three
 * seconds after any failure or close. Each new connection first sends the greeting dictionary
 * supplied by the owner, then reads messages in a loop: text frames are parsed as JSON
 * dictionaries and raised through Message, binary frames through Binaire. Connecte becomes true
 * only when the server answers with a message whose "t" is "ok", and EtatChange reports each
 * change. Sends from any thread go through one lock, and the static helpers read typed values from
 * parsed messages or build new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Web.Script.Serialization;

namespace Kontroll
{
    // ====================================================================
    //  Connexion — une seule socket persistante vers le serveur, avec
    //  reconnexion automatique et ping intégré.
    // ====================================================================
    class Connexion
    {
        private readonly string url;
        private readonly Func<Dictionary<string, object>> bonjour;
        private ClientWebSocket ws;
        /// <summary>
        /// True only between the server's "ok" reply and the next loss of the socket; an open
        /// socket alone does not set it.
        /// </summary>
        public bool Connecte { get; private set; }

        public event Action<Dictionary<string, object>> Message;
        public event Action<byte[]> Binaire;
        public event Action<bool> EtatChange;

        private readonly object verrouEnvoi = new object();
        /// <summary>
        /// Raises the serializer's length limit to 64 MiB so that large text messages can still be
        /// parsed and sent.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public Connexion(string url, Func<Dictionary<string, object>> bonjour)
        {
            this.url = url; this.bonjour = bonjour;
            // Adds TLS 1.2 to the protocols allowed for the whole process while keeping the ones
            // already set; a failure here is ignored.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
        }

        // détache la boucle de connexion sur son propre fil
        public void Demarrer()
        {
            new Thread(Boucle) { IsBackground = true, Name = "Kontroll-connexion" }.Start();
        }

        /// <summary>
        /// Each pass builds a new ClientWebSocket, because a closed or faulted one cannot
        /// reconnect. Any exception, from a failed connect to a dropped read, ends the pass the
        /// same way.
        /// </summary>
        private void Boucle()
        {
            while (true)
            {
                try
                {
                    ws = new ClientWebSocket();
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    ws.ConnectAsync(new Uri(url), System.Threading.CancellationToken.None).Wait();
                    // The greeting goes first so that the server knows who this host is before any
                    // other message arrives.
                    EnvoyerJson(bonjour());
                    Lire();
                }
                catch { }
                finally
                {
                    // Runs after every pass, including failed connects, so EtatChange(false) is
                    // raised about every three seconds while the server cannot be reached.
                    Connecte = false; Signaler(false);
                    try { ws.Dispose(); } catch { }
                }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Reads until the socket leaves the Open state or a Close frame arrives; a receive
        /// exception leaves through Boucle's catch.
        /// </summary>
        private void Lire()
        {
            var tampon = new byte[256 * 1024];
            var assemblage = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = ws.ReceiveAsync(new ArraySegment<byte>(tampon), System.Threading.CancellationToken.None).Result;
                if (r.MessageType == WebSocketMessageType.Close) return;
                assemblage.Write(tampon, 0, r.Count);
                // A message can span several frames, for example 600 KiB arriving as three reads
                // into the 256 KiB buffer; bytes pile up here until EndOfMessage.
                if (!r.EndOfMessage) continue;
                byte[] data = assemblage.ToArray();
                // Empties the stream and reuses it for the next message.
                assemblage.SetLength(0);

                if (r.MessageType == WebSocketMessageType.Text)
                {
                    Dictionary<string, object> m = null;
                    try { m = json.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(data)); } catch { }
                    // Text that is not valid JSON, or that has no "t" key, is dropped without
                    // raising Message.
                    if (m == null || !m.ContainsKey("t")) continue;
                    if (Texte(m, "t") == "ok") { Connecte = true; Signaler(true); }
                    try { if (Message != null) Message(m); } catch { }
                }
                else
                {
                    try { if (Binaire != null) Binaire(data); } catch { }
                }
            }
        }

        private void Signaler(bool ok)
        {
            try { if (EtatChange != null) EtatChange(ok); } catch { }
        }

        // ------------------------------- envois -------------------------------
        public bool EnvoyerJson(Dictionary<string, object> m)
        {
            return EnvoyerBrut(System.Text.Encoding.UTF8.GetBytes(json.Serialize(m)), WebSocketMessageType.Text);
        }

        public bool EnvoyerBinaire(byte[] donnees)
        {
            return EnvoyerBrut(donnees, WebSocketMessageType.Binary);
        }

        private bool EnvoyerBrut(byte[] d, WebSocketMessageType type)
        {
            // ClientWebSocket allows only one send at a time, so the lock keeps EnvoyerJson and
            // EnvoyerBinaire from overlapping when they are called from different threads.
            lock (verrouEnvoi)
            {
                var s = ws;
                // Returns false instead of throwing while the link is down or being rebuilt, so
                // callers can send at any time.
                if (s == null || s.State != WebSocketState.Open) return false;
                try { s.SendAsync(new ArraySegment<byte>(d), type, true, System.Threading.CancellationToken.None).Wait(); return true; }
                catch { return false; }
            }
        }

        // ------------------------------ utilitaires ------------------------------
        public static string Texte(Dictionary<string, object> m, string cle)
        {
            object v;
            return (m.TryGetValue(cle, out v) && v != null) ? Convert.ToString(v) : null;
        }

        /// <summary>
        /// Numbers parsed from JSON, and numeric strings such as "1.5", are converted with the
        /// invariant culture; a missing, null or unconvertible value returns defaut.
        /// </summary>
        public static double Nombre(Dictionary<string, object> m, string cle, double defaut)
        {
            object v;
            if (!m.TryGetValue(cle, out v) || v == null) return defaut;
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return defaut; }
        }

        /// <summary>
        /// True only for an actual boolean true; the string "true" or the number 1 gives false.
        /// </summary>
        public static bool Booleen(Dictionary<string, object> m, string cle)
        {
            object v;
            return m.TryGetValue(cle, out v) && v is bool && (bool)v;
        }

        public static Dictionary<string, object> Msg(string t, params object[] cv)
        {
            var m = new Dictionary<string, object>();
            m["t"] = t;
            // Reads cv as key/value pairs, and a leftover odd item is ignored: Msg("x", "a", 1,
            // "b") gives {t: "x", a: 1}.
            for (int i = 0; i + 1 < cv.Length; i += 2) m[(string)cv[i]] = cv[i + 1];
            return m;
        }
    }
}
