// Stand-in for Yahoo.Shared.OSUtils of the outside library Yahoo.Shared: OS checks, working-set trimming,
// the folder-name hash and the app-wide trace switch.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Yahoo.Shared
{
    public static class OSUtils
    {
        /// <summary>The app-wide trace level (DiagnosticsPrefs sets it).</summary>
        public static class TraceSwitch
        {
            static readonly System.Diagnostics.TraceSwitch s = new System.Diagnostics.TraceSwitch("YahooMessenger", "app-wide trace level");
            public static TraceLevel Level { get { return s.Level; } set { s.Level = value; } }
            public static bool TraceError { get { return s.TraceError; } }
            public static bool TraceWarning { get { return s.TraceWarning; } }
            public static bool TraceInfo { get { return s.TraceInfo; } }
            public static bool TraceVerbose { get { return s.TraceVerbose; } }
        }

        static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        public static bool IsWindowsVistaOrHigher { get { return IsWindows && Environment.OSVersion.Version.Major >= 6; } }

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);

        /// <summary>Hands the process's unused pages back to the OS.</summary>
        public static void TrimWorkingSet()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (IsWindows)
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
        }

        static Timer _trimTimer;

        /// <summary>Trims after ms milliseconds unless cancelled or rescheduled first.</summary>
        public static void TrimWorkingSetDelayed(int ms)
        {
            lock (typeof(OSUtils))
            {
                CancelTrimWorkingSet();
                _trimTimer = new Timer(delegate { CancelTrimWorkingSet(); TrimWorkingSet(); }, null, ms, Timeout.Infinite);
            }
        }

        public static void CancelTrimWorkingSet()
        {
            lock (typeof(OSUtils))
            {
                if (_trimTimer != null)
                    _trimTimer.Dispose();
                _trimTimer = null;
            }
        }

        /// <summary>One-way: the hex SHA-256 of the text, deterministic and safe as a folder name.</summary>
        public static string EncryptString(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
