// Stand-in for Yahoo.Shared.Pinger of the outside library Yahoo.Shared. The server here is the YMAOManaged
// stand-in's folder (YM_SERVER_FOLDER, else LocalApplicationData/YmServer), so a ping succeeds while that folder
// can be reached; Server only names the host in traces. It pings every Rate seconds and reports success or failure
// on the thread that called Start (its SynchronizationContext).
using System;
using System.IO;
using System.Threading;

namespace Yahoo.Shared
{
    public class PingFailedEventArgs : EventArgs
    {
        public PingFailedEventArgs(string reason) { Reason = reason; }
        public string Reason { get; private set; }
    }

    public delegate void PingFailedEventHandler(object sender, PingFailedEventArgs e);

    public class Pinger
    {
        /// <summary>Consecutive failures tolerated when FailImmediately is false.</summary>
        const int Tolerance = 3;

        public int Rate { get; set; } = 10;           // seconds between pings
        public int TTL { get; set; } = 2;             // seconds to wait for a reply (unused: a folder answers at once)
        public bool FailImmediately { get; set; } = true;
        public string Server { get; set; }

        public event EventHandler PingSucceeded;
        /// <summary>Raised once the server is considered unreachable; the pinger has then stopped.</summary>
        public event PingFailedEventHandler PingFailed;

        readonly object _lock = new object();
        Timer _timer;
        SynchronizationContext _context;
        int _run, _failures;

        public void Start()
        {
            Stop();
            lock (_lock)
            {
                int run = _run;
                _context = SynchronizationContext.Current;
                _failures = 0;
                // The first ping waits Rate seconds too, so a caller that restarts after each failure still pings every Rate seconds.
                _timer = new Timer(delegate { Tick(run); }, null, Math.Max(1, Rate) * 1000, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _run++;
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        void Tick(int run)
        {
            string folder = Environment.GetEnvironmentVariable("YM_SERVER_FOLDER");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YmServer");
            string reason = Directory.Exists(folder) ? null : "The server folder " + folder + " can't be reached";

            bool ok = reason == null, failed;
            lock (_lock)
            {
                if (run != _run || _timer == null)
                    return;
                _failures = ok ? 0 : _failures + 1;
                failed = !ok && (FailImmediately || _failures >= Tolerance);
                if (failed)
                {
                    _timer.Dispose();
                    _timer = null;
                }
                else
                    _timer.Change(Math.Max(1, Rate) * 1000, Timeout.Infinite);
            }
            if (!ok && !failed)
                return;

            SendOrPostCallback raise = delegate
            {
                if (run != _run)
                    return; // stopped meanwhile
                if (ok)
                {
                    EventHandler h = PingSucceeded;
                    if (h != null) h(this, EventArgs.Empty);
                }
                else
                {
                    PingFailedEventHandler h = PingFailed;
                    if (h != null) h(this, new PingFailedEventArgs(reason));
                }
            };
            if (_context != null)
                _context.Post(raise, null);
            else
                raise(null);
        }
    }
}
