/*
 * Win32 interop used by the windows and the session code. It covers the structures and flags for
 * synthesising mouse and keyboard input through SendInput, cursor and icon queries, and DPI
 * awareness with per-window scale. It also wraps foreground, flash, capture-exclusion and drag
 * helpers. The wrappers that catch exceptions fall back to doing nothing or to a default when an
 * entry point is missing on the running system. Config holds the gateway address and the version
 * string as constants.
 */
using System;
using System.Runtime.InteropServices;

namespace Kontroll
{
    static class Natif
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// As GetCursorInfo requires, the caller must set cbSize to the size of this structure
            /// before the call.
            /// </summary>
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT pt;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
            public int xHotspot, yHotspot;
            public IntPtr hbmMask, hbmColor;
        }

        // Saisie synthétique.
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT { public uint type; public UNION_ENTREE u; }

        /// <summary>
        /// Explicit layout puts the mouse and keyboard records at the same offset, like the union
        /// inside the native INPUT. This makes Marshal.SizeOf(INPUT) match the size SendInput
        /// expects.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct UNION_ENTREE
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            /// <summary>
            /// These are relative pixel moves, or, with MOUSEEVENTF_ABSOLUTE, coordinates
            /// normalised to the 0 to 65535 range.
            /// </summary>
            public int dx, dy;
            /// <summary>
            /// Carries the wheel delta for the WHEEL and HWHEEL flags, where one notch is 120.
            /// </summary>
            public int mouseData;
            public uint dwFlags, time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            /// <summary>
            /// With KEYEVENTF_UNICODE, wVk is 0 and wScan holds a UTF-16 code unit. With
            /// KEYEVENTF_SCANCODE, wScan is used instead of wVk.
            /// </summary>
            public ushort wVk, wScan;
            public uint dwFlags, time;
            public IntPtr dwExtraInfo;
        }

        // -------------------------------------------- saisie
        public const uint INPUT_MOUSE = 0;
        public const uint MOUSEEVENTF_MOVE = 0x0001;
        public const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
        /// <summary>
        /// Combined with ABSOLUTE, this spreads the 0 to 65535 range over the whole virtual desktop
        /// rather than the primary monitor only.
        /// </summary>
        public const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
        public const uint MOUSEEVENTF_WHEEL = 0x0800;
        public const uint MOUSEEVENTF_HWHEEL = 0x1000;
        public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const uint MOUSEEVENTF_LEFTUP = 0x0004;
        public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
        public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;

        public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        public const uint KEYEVENTF_KEYUP = 0x0002;
        public const uint KEYEVENTF_UNICODE = 0x0004;
        public const uint KEYEVENTF_SCANCODE = 0x0008;
        public const uint INPUT_KEYBOARD = 1;

        /// <summary>
        /// Returns the number of events actually inserted; Envoyer ignores it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        // -------------------------------------------- DPI réel de l'écran
        [DllImport("user32.dll")]
        public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("shcore.dll")]
        public static extern int SetProcessDpiAwareness(int value);
        [DllImport("user32.dll")]
        public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Tries the newest awareness mode first and returns on success, so older calls run only
        /// when a newer one fails or its entry point is missing. It needs to run before any window
        /// is created.
        /// </summary>
        public static void ActiverDpi()
        {
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }   // PerMonitorV2
            // This call returns an HRESULT, so 0 means success; any other value falls through to
            // the system-wide mode.
            try { if (SetProcessDpiAwareness(2) == 0) return; } catch { }                  // PerMonitor
            try { SetProcessDPIAware(); } catch { }                                        // système
        }

        // Échelle logique -> physique (1.0 = 100 %, 1.25 = 125 %…).
        public static float Echelle(IntPtr hwnd)
        {
            try
            {
                // Example: 120 dpi gives 1.25 and 144 dpi gives 1.5. A result of 0, or a missing
                // function, falls back to 1.
                uint d = GetDpiForWindow(hwnd);
                if (d > 0) return d / 96f;
            }
            catch { }
            return 1f;
        }

        public static void Envoyer(params INPUT[] entrees)
        {
            // Empty calls are skipped. The size passed is the managed layout of INPUT, which must
            // equal the native size or SendInput inserts nothing.
            if (entrees.Length > 0)
                SendInput((uint)entrees.Length, entrees,
                          Marshal.SizeOf(typeof(INPUT)));
        }

        public static INPUT Souris(int dx, int dy, int data, uint flags)
        {
            // Unset fields stay zero, so time is 0 and the system stamps the event itself.
            INPUT i = new INPUT();
            i.type = INPUT_MOUSE;
            i.u.mi.dx = dx; i.u.mi.dy = dy; i.u.mi.mouseData = data;
            i.u.mi.dwFlags = flags;
            return i;
        }

        public static INPUT Clavier(ushort vk, ushort scan, uint flags)
        {
            INPUT i = new INPUT();
            i.type = INPUT_KEYBOARD;
            i.u.ki.wVk = vk; i.u.ki.wScan = scan; i.u.ki.dwFlags = flags;
            return i;
        }

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        // -------------------------------------------- curseur
        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);
        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon,
                                             int cx, int cy, int step, IntPtr brush, int flags);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr h);

        /// <summary>
        /// C runtime comparison of n bytes between two native buffers; it returns 0 when they are
        /// equal.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int memcmp(IntPtr a, IntPtr b, UIntPtr n);

        // Les fenêtres de l'interface ne doivent pas apparaître dans la
        // capture de l'écran. WDA_EXCLUDEFROMCAPTURE = 0x11.
        [DllImport("user32.dll")]
        public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hwnd, bool invert);

        public static void ExclureDeLaCapture(IntPtr hwnd)
        {
            // Failure is swallowed, in which case the window simply shows up in captures.
            try { SetWindowDisplayAffinity(hwnd, 0x11); } catch { }
        }

        public static void Deplacer(IntPtr hwnd)
        {
            // Releasing capture and then posting a caption press hands the drag to the system's
            // own move loop, so the borderless strip needs no move code of its own.
            ReleaseCapture();
            SendMessage(hwnd, 0x00A1, new IntPtr(2), IntPtr.Zero);     // WM_NCLBUTTONDOWN, caption
        }
    }

    static class Config
    {
        public const string Serveur = "wss://passerelle.example/ws";
        public const string Version = "1.0.0";
    }
}
