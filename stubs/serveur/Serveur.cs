// Stand-in for the Kontroll relay server and the technician's console, for tries and tests only.
// It serves one program on ws://127.0.0.1:PORT/ws, prints every text message from it, one line
// each, and plays the technician: what is typed on standard input goes to the program.
//   dotnet Serveur.dll PORT [FOLDER] [--manuel]
// FOLDER (default: the current one) gets the latest screen frame as ecran.jpg and the files that
// the program sends. Each frame is answered with "ack", and an accepting "reponse" with "debut";
// with --manuel, neither: type them.
// Standard input: each JSON line is sent as it is; "fichier PATH" sends that file.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

static class Serveur
{
    class Transfert { public string Chemin; public FileStream Flux; public long Taille; }

    static WebSocket ws;
    static readonly SemaphoreSlim envoi = new SemaphoreSlim(1);
    static readonly object verrou = new object();
    static readonly Dictionary<string, string> techs = new Dictionary<string, string>();
    static readonly Dictionary<uint, Transfert> recus = new Dictionary<uint, Transfert>();
    static readonly Dictionary<uint, FileStream> envois = new Dictionary<uint, FileStream>();
    static uint prochainFid;
    static string dossier = ".";
    static bool manuel;

    static async Task Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        foreach (var a in args.Skip(1))
            if (a == "--manuel") manuel = true; else dossier = a;
        Directory.CreateDirectory(dossier);
        var ecoute = new HttpListener();
        ecoute.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        ecoute.Start();
        Console.WriteLine("écoute sur ws://127.0.0.1:" + args[0] + "/ws");
        new Thread(LireConsole) { IsBackground = true }.Start();
        while (true)
        {
            var ctx = await ecoute.GetContextAsync();
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Servir(ctx);
        }
    }

    // One program at a time: a new socket takes the place of the last one.
    static async Task Servir(HttpListenerContext ctx)
    {
        var s = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        ws = s;
        var tampon = new byte[256 * 1024];
        var message = new MemoryStream();
        try
        {
            while (s.State == WebSocketState.Open)
            {
                var r = await s.ReceiveAsync(tampon, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(tampon, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var d = message.ToArray();
                message.SetLength(0);
                if (r.MessageType == WebSocketMessageType.Text) await Texte(Encoding.UTF8.GetString(d));
                else await Binaire(d);
            }
        }
        catch (Exception e) { Console.WriteLine("socket : " + e.Message); }
        Console.WriteLine("déconnecté");
    }

    static async Task Texte(string texte)
    {
        Console.WriteLine(texte);
        var m = JsonDocument.Parse(texte).RootElement;
        uint fid = m.TryGetProperty("fid", out var f) ? f.GetUInt32() : 0;
        switch (m.GetProperty("t").GetString())
        {
            case "hote": await Envoyer("ok"); break;
            case "reponse":
                string sid = m.GetProperty("sid").GetString(), tech;
                lock (verrou) techs.TryGetValue(sid, out tech);
                if (m.GetProperty("ok").GetBoolean() && !manuel) await Envoyer("debut", "sid", sid, "tech", tech ?? "Technicien");
                break;
            case "fichier-debut":
                var chemin = Path.Combine(dossier, Path.GetFileName(m.GetProperty("nom").GetString()));
                lock (verrou) recus[fid] = new Transfert { Chemin = chemin, Flux = File.Create(chemin), Taille = m.GetProperty("taille").GetInt64() };
                break;
            case "fichier-fin":
                Transfert t;
                lock (verrou) { recus.Remove(fid, out t); }
                if (t == null) break;
                t.Flux.Dispose();
                bool entier = new FileInfo(t.Chemin).Length == t.Taille;
                Console.WriteLine((entier ? "fichier reçu " : "fichier incomplet ") + t.Chemin);
                if (entier) await Envoyer("fichier-ack", "fid", fid, "termine", true);
                else await Envoyer("fichier-erreur", "fid", fid);
                break;
            case "fichier-ack":
                if (!m.TryGetProperty("termine", out var fini) || !fini.GetBoolean()) await Morceau(fid);
                break;
            case "fichier-erreur":
                lock (verrou) if (envois.Remove(fid, out var e)) e.Dispose();
                break;
        }
    }

    static async Task Binaire(byte[] d)
    {
        if (d[0] == 1)
        {
            File.WriteAllBytes(Path.Combine(dossier, "ecran.jpg"), d[1..]);
            Console.WriteLine("image " + (d.Length - 1) + " octets");
            if (!manuel) await Envoyer("ack");
        }
        else if (d[0] == 2 && d.Length >= 5)
        {
            uint fid = BitConverter.ToUInt32(d, 1);
            lock (verrou) { if (!recus.TryGetValue(fid, out var t)) return; t.Flux.Write(d, 5, d.Length - 5); }
            await Envoyer("fichier-ack", "fid", fid);
        }
    }

    static void LireConsole()
    {
        string ligne;
        while ((ligne = Console.ReadLine()) != null)
        {
            try
            {
                if (ligne.StartsWith("fichier ")) { EnvoyerFichier(ligne.Substring(8).Trim()).Wait(); continue; }
                if (ligne.Trim().Length == 0) continue;
                var m = JsonDocument.Parse(ligne).RootElement;
                // The request's tech goes into the "debut" that follows an accepting "reponse".
                if (m.GetProperty("t").GetString() == "demande" && m.TryGetProperty("sid", out var sid))
                    lock (verrou) techs[sid.GetString()] = m.TryGetProperty("tech", out var t) ? t.GetString() : null;
                EnvoyerBrut(Encoding.UTF8.GetBytes(ligne), WebSocketMessageType.Text).Wait();
            }
            catch (Exception e) { Console.WriteLine("erreur : " + e.Message); }
        }
    }

    static async Task EnvoyerFichier(string chemin)
    {
        uint fid;
        var flux = File.OpenRead(chemin);
        lock (verrou) { fid = ++prochainFid; envois[fid] = flux; }
        await Envoyer("fichier-debut", "fid", fid, "nom", Path.GetFileName(chemin), "taille", flux.Length);
        await Morceau(fid);
    }

    // The next chunk of a file being sent, or "fichier-fin" after the last one.
    static async Task Morceau(uint fid)
    {
        var d = new byte[5 + 64 * 1024];
        int n;
        lock (verrou)
        {
            if (!envois.TryGetValue(fid, out var flux)) return;
            n = flux.Read(d, 5, d.Length - 5);
            if (n == 0) { envois.Remove(fid); flux.Dispose(); }
        }
        if (n == 0) { await Envoyer("fichier-fin", "fid", fid); return; }
        d[0] = 2;
        BitConverter.GetBytes(fid).CopyTo(d, 1);
        await EnvoyerBrut(d[..(5 + n)], WebSocketMessageType.Binary);
    }

    static Task Envoyer(string t, params object[] cv)
    {
        var m = new Dictionary<string, object> { ["t"] = t };
        for (int i = 0; i + 1 < cv.Length; i += 2) m[(string)cv[i]] = cv[i + 1];
        return EnvoyerBrut(JsonSerializer.SerializeToUtf8Bytes(m), WebSocketMessageType.Text);
    }

    static async Task EnvoyerBrut(byte[] d, WebSocketMessageType type)
    {
        var s = ws;
        if (s == null || s.State != WebSocketState.Open) { Console.WriteLine("pas de programme connecté"); return; }
        await envoi.WaitAsync();
        try { await s.SendAsync(d, type, true, CancellationToken.None); }
        finally { envoi.Release(); }
    }
}
