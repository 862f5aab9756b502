// Stand-in for Yahoo.Shared.Win32 of the outside library Yahoo.Shared: the user32 calls, constants and structs the app uses.
using System;
using System.Runtime.InteropServices;

namespace Yahoo.Shared
{
    public static class Win32
    {
        public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

        public enum HookType { WH_CBT = 5 }
        public enum ShowCommands { SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWNA = 8 }
        public enum WM { WM_ACTIVATE = 0x0006, WM_CLOSE = 0x0010 }
        public enum WS { WS_VISIBLE = 0x10000000 }
        public enum WS_EX { WS_EX_APPWINDOW = 0x00040000, WS_EX_NOACTIVATE = 0x08000000 }
        [Flags] public enum SwpFlags : uint { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10 }

        public const SwpFlags SWP_NOSIZE = SwpFlags.SWP_NOSIZE, SWP_NOMOVE = SwpFlags.SWP_NOMOVE, SWP_NOACTIVATE = SwpFlags.SWP_NOACTIVATE;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const uint FLASHW_TRAY = 2;
        public static readonly IntPtr HWND_TOP = IntPtr.Zero, HWND_TOPMOST = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO
        {
            public int cbSize;
            public int dwTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public int cbSize;
            public IntPtr hwnd;
            public uint dwFlags, uCount, dwTimeout;
        }

        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] public static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool FlashWindow(IntPtr hWnd, bool invert);
        [DllImport("user32.dll", EntryPoint = "FlashWindowEx")] static extern bool FlashWindowEx(ref FLASHWINFO info);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, SwpFlags flags);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr ShellExecute(IntPtr hWnd, string verb, string file, string args, string dir, ShowCommands show);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, ShowCommands show);
        [DllImport("user32.dll")] public static extern bool CloseWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(HookType type, HookProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern int CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        /// <summary>Flashes the window's taskbar button (flags as FLASHW_*) a few times; false if there is no window.</summary>
        public static bool FlashWindowEx(IntPtr hWnd, uint flags)
        {
            // dwTimeout stays 0, which user32 takes as the cursor blink rate, and uCount fixes
            // five flashes whatever the flags ask for.
            FLASHWINFO fi = new FLASHWINFO { hwnd = hWnd, dwFlags = flags, uCount = 5 };
            fi.cbSize = Marshal.SizeOf(fi);
            FlashWindowEx(ref fi); // its result is the previous caption state, not success
            // Any nonzero handle gives true here, even one that names no window, because only
            // IntPtr.Zero is checked and the call's own result is dropped.
            return hWnd != IntPtr.Zero;
        }
    }
}
