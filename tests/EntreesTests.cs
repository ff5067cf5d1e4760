/*
 * Checks that remote input messages turn into SendInput calls in order. The test points
 * USER32_JOURNAL at a temp file, opens a session and types mouse, button, wheel, key, text and sas
 * messages followed by fin, then compares the journal line by line. The expected list also shows
 * that button 5 and the unknown key code produce no journal line. It also shows that the end of
 * the session releases what is still held down.
 */
using System;
using System.IO;
using Xunit;

namespace Kontroll.Tests
{
    public class EntreesTests
    {
        [Fact]
        public void Entrees_a_distance_puis_relachement_en_fin_de_session()
        {
            // The user32 stand-in writes each INPUT that SendInput gets to this journal.
            string journal = Path.GetTempFileName();
            // Set before the bench starts, so every SendInput made during the session is logged;
            // the finally block clears it and deletes the file even when an assertion fails.
            Environment.SetEnvironmentVariable("USER32_JOURNAL", journal);
            try
            {
                using (var b = new Banc())
                {
                    b.Session();
                    int m = b.Marque;
                    foreach (var l in new[] {
                        "{\"t\":\"souris\",\"x\":0.5,\"y\":0.5}", "{\"t\":\"souris\",\"x\":1,\"y\":-0.2}",
                        "{\"t\":\"bouton\",\"b\":0,\"bas\":true}", "{\"t\":\"bouton\",\"b\":0,\"bas\":false}",
                        "{\"t\":\"bouton\",\"b\":2,\"bas\":true}", "{\"t\":\"bouton\",\"b\":5,\"bas\":true}",
                        "{\"t\":\"molette\",\"dy\":120,\"dx\":0}", "{\"t\":\"molette\",\"dy\":0,\"dx\":-240}",
                        "{\"t\":\"touche\",\"code\":\"KeyA\",\"bas\":true}", "{\"t\":\"touche\",\"code\":\"KeyA\",\"bas\":false}",
                        "{\"t\":\"touche\",\"code\":\"ArrowLeft\",\"bas\":true}", "{\"t\":\"touche\",\"code\":\"Digit0\",\"bas\":true}",
                        "{\"t\":\"touche\",\"code\":\"Inconnue\",\"bas\":true}", "{\"t\":\"texte\",\"s\":\"\\u00e9!\"}",
                        "{\"t\":\"sas\"}", "{\"t\":\"fin\"}" })
                        b.Taper(l);
                    // The sas message is answered with an info line. Waiting for that and for the
                    // banner to close means fin has been handled, so the journal is complete
                    // before it is read.
                    b.Attendre("{\"t\":\"info\",\"s\":\"Ctrl+Alt+Suppr", m);
                    Banc.AttendreQue(() => Banc.Ouverte<Bandeau>() == null);
                    // Worked values: 0.5 × 65535 = 32767.5 becomes 32768, x 1 gives 65535, and y
                    // −0.2 is clamped to 0. é and ! each give a down line and an up line.
                    // ArrowLeft, Digit0 and button 2 were never released, which is why they appear
                    // after fin.
                    Assert.Equal(new[] {
                        // 0.5 of a 1280 x 1024 desk, then its right edge (y below 0 is the top).
                        "souris 32768 32768 0 0xc001", "souris 65535 0 0 0xc001",
                        "souris 0 0 0 0x2", "souris 0 0 0 0x4", "souris 0 0 0 0x8",
                        "souris 0 0 120 0x800", "souris 0 0 -240 0x1000",
                        "clavier 0 0x1e 0x8", "clavier 0 0x1e 0xa", "clavier 0 0x4b 0x9", "clavier 0 0xb 0x8",
                        "clavier 0 0xe9 0x4", "clavier 0 0xe9 0x6", "clavier 0 0x21 0x4", "clavier 0 0x21 0x6",
                        // The end of the session releases what is still held, keys then buttons.
                        "clavier 0 0x4b 0xb", "clavier 0 0xb 0xa", "souris 0 0 0 0x10" }, File.ReadAllLines(journal));
                }
            }
            finally { Environment.SetEnvironmentVariable("USER32_JOURNAL", null); File.Delete(journal); }
        }
    }
}
