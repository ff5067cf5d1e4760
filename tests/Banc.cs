/*
 * Test bench shared by all the test classes. Each instance reserves a fresh loopback port and
 * starts the test server on it as a dotnet child process. By default it then builds the host on
 * one shared STA interface thread and waits for a Prêt status. Each line the server prints is
 * appended to one list under its lock, so Marque, Depuis and Attendre read the same growing log; a
 * mark taken before an action limits a search to the lines after it. Taper writes JSON lines to
 * the server's standard input, and Demander, Session and Synchroniser build on it. Form access
 * goes through Sur, which runs the work on the interface thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kontroll.Tests
{
    // Banc d'essai : le serveur de remplacement (stubs/serveur) dans son propre processus, et
    // l'hôte du programme sur le fil d'interface de ce processus, sous Xvfb.
    sealed class Banc : IDisposable
    {
        /// <summary>
        /// Hidden control created on the interface thread; Sur runs work there through its Invoke.
        /// It is created once, on first use, under the portsPris lock.
        /// </summary>
        static Control ui;
        /// <summary>
        /// A closed host keeps trying its old port, so no port serves twice in one run.
        /// </summary>
        static readonly HashSet<int> portsPris = new HashSet<int>();
        /// <summary>
        /// Found by walking up from the test binaries to the first folder that holds stubs; the
        /// server dll is searched for below it.
        /// </summary>
        public static readonly string Racine = TrouverRacine();

        public readonly int Port;
        /// <summary>
        /// Handed to the server as its data folder; the tests read ecran.jpg and the files users
        /// send from here. Dispose deletes it.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "kontroll-" + Guid.NewGuid().ToString("N"));
        public Hote Hote;
        Process serveur;
        readonly List<string> lignes = new List<string>();
        /// <summary>
        /// Counter behind the sids that Session uses: the first call gives s1, the third gives s3.
        /// </summary>
        int sessions;
        readonly bool manuel;

        public Banc(string options = "", bool avecHote = true)
        {
            manuel = options.Contains("--manuel");
            // Binding to port 0 lets the system choose a free port, which is released at once. If
            // that number was already handed out in this run, Add returns false and the loop asks
            // again.
            lock (portsPris)
                do { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
                while (!portsPris.Add(Port));
            LancerServeur(options);
            if (!avecHote) return;
            // Theme.Charger runs before the host is built, and both run on the interface thread,
            // which owns every form.
            Sur(() => { Theme.Charger(); Hote = new Hote(Url); Hote.Principale.Show(); });
            AttendreQue(() => Hote.Principale.Statut.StartsWith("Prêt"));
        }

        public string Url { get { return "ws://127.0.0.1:" + Port + "/ws"; } }

        static string TrouverRacine()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }

        public void LancerServeur(string options = "")
        {
            // Takes the first Serveur.dll found under any build folder, so the server has to be
            // built beforehand; with none found, indexing [0] throws.
            string dll = Directory.GetFiles(Path.Combine(Racine, "stubs", "serveur", "bin"), "Serveur.dll", SearchOption.AllDirectories)[0];
            var p = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"" + Dossier + "\" " + options)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            serveur = Process.Start(p);
            // Runs on a pool thread. PulseAll wakes any Attendre blocked in Monitor.Wait so that
            // it scans again. A null Data marks the end of the stream and is skipped.
            serveur.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lignes) { lignes.Add(e.Data); Monitor.PulseAll(lignes); } };
            serveur.BeginOutputReadLine();
            // Searching from the current count means that after a restart the first run's écoute
            // sur line cannot satisfy this wait.
            Attendre("écoute sur", Marque);
        }

        public void ArreterServeur()
        {
            // Exceptions are swallowed, so stopping a server that has already exited does not fail
            // the test.
            try { serveur.Kill(); serveur.WaitForExit(); } catch { }
        }

        // ----------------------- what the stand-in prints -----------------------
        public int Marque { get { lock (lignes) return lignes.Count; } }

        public List<string> Depuis(int marque, string motif)
        {
            // The matches are copied into a list while the lock is held, so the output handler can
            // keep appending afterwards.
            lock (lignes) return lignes.Skip(marque).Where(l => l.Contains(motif)).ToList();
        }

        /// <summary>
        /// The first line from marque on that holds motif, waited for up to 15 s.
        /// </summary>
        public string Attendre(string motif, int marque = 0)
        {
            // One deadline covers the whole wait, and the time left is recomputed after each wake.
            var fin = DateTime.Now.AddSeconds(15);
            lock (lignes)
                while (true)
                {
                    var l = lignes.Skip(marque).FirstOrDefault(x => x.Contains(motif));
                    if (l != null) return l;
                    var reste = fin - DateTime.Now;
                    // Once the deadline has passed, this fails the test and prints the full server
                    // log.
                    Assert.True(reste > TimeSpan.Zero, "le serveur n'a pas écrit « " + motif + " » ; il a écrit :\n" + string.Join("\n", lignes));
                    // Wait releases the lock so the output handler can add lines, and it takes the
                    // lock back before the rescan.
                    Monitor.Wait(lignes, reste);
                }
        }

        // One line to the program, as typed on the stand-in's standard input (ASCII only).
        public void Taper(string ligne)
        {
            // Flushing sends the line at once instead of leaving it buffered in the pipe.
            serveur.StandardInput.WriteLine(ligne);
            serveur.StandardInput.Flush();
        }

        // ------------------------------ sessions ------------------------------
        public FenetreAccord Demander(string sid, string mdp, string tech = "Alice")
        {
            // The values are inserted without escaping, so sid, tech and mdp must not contain
            // quotes or backslashes.
            Taper("{\"t\":\"demande\",\"sid\":\"" + sid + "\",\"tech\":\"" + tech + "\",\"mdp\":\"" + mdp + "\"}");
            AttendreQue(() => Ouverte<FenetreAccord>() != null);
            return Ouverte<FenetreAccord>();
        }

        /// <summary>
        /// Accepts a request as the user would, and waits for the banner of the session.
        /// </summary>
        public Bandeau Session()
        {
            string sid = "s" + ++sessions;
            int m = Marque;
            Cliquer(Demander(sid, Hote.Principale.MotDePasse), "Autoriser");
            // The mark was taken before the request, so only this request's ok:true can match.
            Attendre("\"ok\":true", m);
            if (manuel) Taper("{\"t\":\"debut\",\"sid\":\"" + sid + "\",\"tech\":\"Alice\"}");
            AttendreQue(() => Ouverte<Bandeau>() != null);
            return Ouverte<Bandeau>();
        }

        /// <summary>
        /// Messages reach the program in order, so all those typed before are handled once the
        /// answer to this refused request is back.
        /// </summary>
        public void Synchroniser()
        {
            int m = Marque;
            // Putting the mark in the sid gives every call its own answer to wait for, for example
            // mark 42 gives sync42.
            Taper("{\"t\":\"demande\",\"sid\":\"sync" + m + "\",\"mdp\":\"-\"}");
            Attendre("\"sid\":\"sync" + m + "\"", m);
        }

        public static T Ouverte<T>() where T : Form
        {
            // Only visible forms count; the result is null when none is open.
            return Sur(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
        }

        public static void Cliquer(Form f, string texte)
        {
            // Only direct child Bouton controls are searched, and First throws if no button text
            // starts with texte.
            Sur(() => f.Controls.OfType<Bouton>().First(b => b.Text.StartsWith(texte)).PerformClick());
        }

        public object Champ(object o, string nom)
        {
            return o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // -------------------------- interface thread --------------------------
        public static void Sur(Action a)
        {
            // The lock is shared with port reservation, so callers on several threads still start
            // only one interface thread.
            lock (portsPris)
                if (ui == null)
                {
                    var pret = new ManualResetEvent(false);
                    // CreateControl gives the control its handle on this thread, which Invoke
                    // needs, and Application.Run then pumps messages for every form made here.
                    // IsBackground keeps this thread from holding the process open.
                    var t = new Thread(() => { ui = new Control(); ui.CreateControl(); pret.Set(); Application.Run(); }) { IsBackground = true };
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    // Returns only after ui exists, so the Invoke below never sees null.
                    pret.WaitOne();
                }
            // Invoke blocks until a has run, and an exception thrown by a comes back to the
            // caller.
            ui.Invoke(a);
        }

        public static T Sur<T>(Func<T> f)
        {
            T r = default(T);
            // The result is captured inside the delegate because the void overload is what
            // marshals to the interface thread.
            Sur(() => { r = f(); });
            return r;
        }

        /// <summary>
        /// Waits up to 15 s for a condition, checked on the interface thread.
        /// </summary>
        public static void AttendreQue(Func<bool> condition, string quoi = null)
        {
            var fin = DateTime.Now.AddSeconds(15);
            // The condition is tested every 50 ms on the interface thread, so it can read form
            // state directly.
            while (!Sur(condition))
            {
                Assert.True(DateTime.Now < fin, "délai dépassé : " + (quoi ?? "condition"));
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // ToList copies OpenForms first because closing a form removes it from that collection
            // during the loop.
            Sur(() => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); });
            ArreterServeur();
            try { Directory.Delete(Dossier, true); } catch { }
        }
    }
}
