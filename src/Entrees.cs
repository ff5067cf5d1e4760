using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Kontroll
{
    // ====================================================================
    //  Entrées — souris et clavier du technicien rejoués par SendInput.
    // ====================================================================
    class Entrees
    {
        private readonly Func<Rectangle> zone;
        private readonly object verrou = new object();
        /// <summary>
        /// Keys and buttons pressed and not yet released, so the end of a session can release
        /// them.
        /// </summary>
        private readonly HashSet<string> touches = new HashSet<string>();
        private readonly HashSet<int> boutons = new HashSet<int>();

        /// <summary>
        /// KeyboardEvent.code names to set-1 scan codes. 0xE0 in the high byte marks an extended
        /// key, sent with KEYEVENTF_EXTENDEDKEY.
        /// </summary>
        static readonly Dictionary<string, int> codes = new Dictionary<string, int>
        {
            { "Escape", 0x01 }, { "Minus", 0x0C }, { "Equal", 0x0D }, { "Backspace", 0x0E }, { "Tab", 0x0F },
            { "BracketLeft", 0x1A }, { "BracketRight", 0x1B }, { "Enter", 0x1C }, { "ControlLeft", 0x1D },
            { "Semicolon", 0x27 }, { "Quote", 0x28 }, { "Backquote", 0x29 }, { "ShiftLeft", 0x2A },
            { "Backslash", 0x2B }, { "Comma", 0x33 }, { "Period", 0x34 }, { "Slash", 0x35 }, { "ShiftRight", 0x36 },
            { "NumpadMultiply", 0x37 }, { "AltLeft", 0x38 }, { "Space", 0x39 }, { "CapsLock", 0x3A },
            { "NumLock", 0x45 }, { "ScrollLock", 0x46 }, { "Numpad7", 0x47 }, { "Numpad8", 0x48 }, { "Numpad9", 0x49 },
            { "NumpadSubtract", 0x4A }, { "Numpad4", 0x4B }, { "Numpad5", 0x4C }, { "Numpad6", 0x4D },
            { "NumpadAdd", 0x4E }, { "Numpad1", 0x4F }, { "Numpad2", 0x50 }, { "Numpad3", 0x51 },
            { "Numpad0", 0x52 }, { "NumpadDecimal", 0x53 }, { "IntlBackslash", 0x56 }, { "F11", 0x57 }, { "F12", 0x58 },
            { "NumpadEnter", 0xE01C }, { "ControlRight", 0xE01D }, { "NumpadDivide", 0xE035 }, { "PrintScreen", 0xE037 },
            { "AltRight", 0xE038 }, { "Home", 0xE047 }, { "ArrowUp", 0xE048 }, { "PageUp", 0xE049 },
            { "ArrowLeft", 0xE04B }, { "ArrowRight", 0xE04D }, { "End", 0xE04F }, { "ArrowDown", 0xE050 },
            { "PageDown", 0xE051 }, { "Insert", 0xE052 }, { "Delete", 0xE053 }, { "MetaLeft", 0xE05B },
            { "MetaRight", 0xE05C }, { "ContextMenu", 0xE05D },
        };

        static Entrees()
        {
            // Letters by keyboard row, each row numbered from its first key; then digits and F1–F10.
            foreach (var rangee in new[] { Tuple.Create("QWERTYUIOP", 0x10), Tuple.Create("ASDFGHJKL", 0x1E), Tuple.Create("ZXCVBNM", 0x2C) })
                for (int i = 0; i < rangee.Item1.Length; i++) codes["Key" + rangee.Item1[i]] = rangee.Item2 + i;
            for (int i = 1; i <= 10; i++) codes["Digit" + (i % 10)] = 0x01 + i;
            for (int i = 1; i <= 10; i++) codes["F" + i] = 0x3A + i;
        }

        public Entrees(Func<Rectangle> zone) { this.zone = zone; }

        /// <summary>
        /// x and y are fractions 0..1 of the shared screen, turned into one absolute move over the
        /// virtual desk, normalised 0..65535.
        /// </summary>
        public void Souris(double x, double y)
        {
            var z = zone();
            var v = SystemInformation.VirtualScreen;
            double px = z.X + Math.Max(0, Math.Min(1, x)) * (z.Width - 1);
            double py = z.Y + Math.Max(0, Math.Min(1, y)) * (z.Height - 1);
            int nx = (int)Math.Round((px - v.X) * 65535 / Math.Max(1, v.Width - 1));
            int ny = (int)Math.Round((py - v.Y) * 65535 / Math.Max(1, v.Height - 1));
            Natif.Envoyer(Natif.Souris(nx, ny, 0, Natif.MOUSEEVENTF_MOVE | Natif.MOUSEEVENTF_ABSOLUTE | Natif.MOUSEEVENTF_VIRTUALDESK));
        }

        // b: 0 left, 1 middle, 2 right; any other value does nothing.
        public void Bouton(int b, bool bas)
        {
            uint[] appui = { Natif.MOUSEEVENTF_LEFTDOWN, Natif.MOUSEEVENTF_MIDDLEDOWN, Natif.MOUSEEVENTF_RIGHTDOWN };
            uint[] relache = { Natif.MOUSEEVENTF_LEFTUP, Natif.MOUSEEVENTF_MIDDLEUP, Natif.MOUSEEVENTF_RIGHTUP };
            if (b < 0 || b > 2) return;
            lock (verrou) { if (bas) boutons.Add(b); else boutons.Remove(b); }
            Natif.Envoyer(Natif.Souris(0, 0, 0, bas ? appui[b] : relache[b]));
        }

        /// <summary>
        /// Wheel units, 120 a notch: dy > 0 scrolls up, dx > 0 right. A zero axis sends nothing.
        /// </summary>
        public void Molette(int dy, int dx)
        {
            if (dy != 0) Natif.Envoyer(Natif.Souris(0, 0, dy, Natif.MOUSEEVENTF_WHEEL));
            if (dx != 0) Natif.Envoyer(Natif.Souris(0, 0, dx, Natif.MOUSEEVENTF_HWHEEL));
        }

        // An unknown code does nothing.
        public void Touche(string code, bool bas)
        {
            int c;
            if (code == null || !codes.TryGetValue(code, out c)) return;
            lock (verrou) { if (bas) touches.Add(code); else touches.Remove(code); }
            Natif.Envoyer(Natif.Clavier(0, (ushort)(c & 0xFF),
                Natif.KEYEVENTF_SCANCODE | (c > 0xFF ? Natif.KEYEVENTF_EXTENDEDKEY : 0) | (bas ? 0 : Natif.KEYEVENTF_KEYUP)));
        }

        // Each UTF-16 unit is typed as itself, whatever the keyboard layout.
        public void Texte(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            Natif.Envoyer(s.SelectMany(ch => new[] {
                Natif.Clavier(0, ch, Natif.KEYEVENTF_UNICODE),
                Natif.Clavier(0, ch, Natif.KEYEVENTF_UNICODE | Natif.KEYEVENTF_KEYUP) }).ToArray());
        }

        public void ToutRelacher()
        {
            string[] t; int[] b;
            lock (verrou) { t = touches.ToArray(); b = boutons.ToArray(); touches.Clear(); boutons.Clear(); }
            foreach (var code in t) Touche(code, false);
            foreach (var n in b) Bouton(n, false);
        }
    }
}
