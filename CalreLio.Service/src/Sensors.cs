using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CalreLio.Service
{
    // Hardware-sensor relay: a shared `sensors.exe --watch <ms>` child streams snapshot lines, and every
    // subscribing pipe connection receives each line as a frame for its subscribe job.
    // A subscribe keeps running until it is unsubscribed or its connection goes away.
    internal static class Sensors
    {
        private sealed class Sub
        {
            public PipeServer.Connection Conn;
            public string Id;
            public int IntervalMs;
        }

        private static readonly object Gate = new object();
        private static readonly List<Sub> Subs = new List<Sub>();
        private static Process _child;
        private static int _intervalMs;
        private static Timer _linger;
        private static Timer _restart;   // held, so the pending restart is not collected before it fires

        public static bool Handle(Job job)        // true while the subscription runs
        {
            var op = Json.Str(job.Line, "op");
            if (op == "unsubscribe")
            {
                var of = Json.Str(job.Line, "of");
                Unsubscribe(job.Conn, of);
                job.Conn.EndJob(of);
                // The subscribe and the unsubscribe are separate jobs, so both ids get a Done.
                job.Conn.Done(of, 0);             // settles the original subscribe
                job.Conn.Done(job.Id, 0);         // and the unsubscribe itself
                return false;
            }
            if (op != "subscribe") { job.Conn.Error(job.Id, "bad-args", "op"); return false; }

            // Missing or zero intervalMs means 10000; anything else is clamped to 1000..30000, so
            // 500 becomes 1000 and 60000 becomes 30000.
            var intervalMs = (int)Math.Max(1000, Math.Min(30000, Json.Num(job.Line, "intervalMs") == 0 ? 10000 : Json.Num(job.Line, "intervalMs")));
            var exe = Paths.SensorsExeResolved();
            if (!File.Exists(exe)) { job.Conn.Error(job.Id, "not-found", "sensors.exe"); return false; }

            bool started;
            lock (Gate)
            {
                // Disposing the pending linger keeps it from stopping the child this subscriber is
                // about to use.
                if (_linger != null) { _linger.Dispose(); _linger = null; }   // a fresh subscriber cancels the linger
                Subs.Add(new Sub { Conn = job.Conn, Id = job.Id, IntervalMs = intervalMs });
                var min = Subs.Min(s => s.IntervalMs);
                // The child only restarts for a strictly faster interval; a slower or equal
                // subscriber shares the running rate, e.g. a 10000 child stays up when a 15000
                // subscriber joins.
                if (_child == null || min < _intervalMs) Start(exe, min);
                // A helper that could not start sends no frames, so this subscriber, added above,
                // is dropped and told.
                started = _child != null;
                if (!started) Subs.RemoveAt(Subs.Count - 1);
            }
            if (!started) { job.Conn.Error(job.Id, "start-failed", "sensors.exe"); return false; }
            return true;
        }

        // Lock held. (Re)starts the shared child at the minimum interval over all subscribers (a faster
        // subscriber restarts the child).
        private static void Start(string exe, int intervalMs)
        {
            StopChild();
            _intervalMs = intervalMs;
            var psi = new ProcessStartInfo(exe, "--watch " + intervalMs)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            try
            {
                var p = Process.Start(psi);
                if (p == null) return;
                _child = p;
                p.OutputDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    // Snapshot under the lock so frames are sent outside it; a slow connection
                    // then never blocks Handle, Unsubscribe or the exit handler waiting on Gate.
                    Sub[] subs; lock (Gate) subs = Subs.ToArray();
                    foreach (var s in subs) s.Conn.Frame(s.Id, e.Data);
                };
                p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log.Warn("sensors: " + e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                p.EnableRaisingEvents = true;
                p.Exited += (_, __) =>
                {
                    lock (Gate)
                    {
                        // A restart via Start calls StopChild first, so the old process's Exited
                        // fires after _child already points at the new one; this check keeps that
                        // late event from nulling or restarting the replacement.
                        if (!ReferenceEquals(_child, p)) return;   // already superseded; no restart
                        _child = null;
                        if (Subs.Count == 0) return;               // drained - nothing to supervise, no restart
                        Log.Warn("sensors helper exited (code " + SafeExit(p) + ") - restarting in 3 s");
                        _restart = new Timer(_ =>
                        {
                            lock (Gate)
                            {
                                // Re-checked after the 3 s delay because a subscribe may have
                                // started a child, or every subscriber may have left, in the
                                // meantime.
                                if (_child == null && Subs.Count > 0)
                                    Sensors.Start(exe, Subs.Min(s => s.IntervalMs));
                            }
                        }, null, 3000, Timeout.Infinite);
                    }
                };
                Log.Info("sensors helper started at " + intervalMs + " ms for " + Subs.Count + " subscriber(s)");
            }
            catch (Exception e) { Log.Warn("sensors start: " + e.Message); }
        }

        /// <summary>
        /// ExitCode can throw when the process handle no longer holds exit information, so -1 is
        /// logged instead.
        /// </summary>
        private static int SafeExit(Process p) { try { return p.ExitCode; } catch { return -1; } }

        // Drops the connection's subscription (all of its subscriptions when id is null). The child keeps
        // running for the remaining subscribers; when the last one leaves, the child stops after a 5 s
        // linger unless a new subscribe arrives within it.
        public static void Unsubscribe(PipeServer.Connection conn, string id)
        {
            lock (Gate)
            {
                // A null id removes every subscription this connection holds, which is how a
                // closed connection gets cleaned up.
                Subs.RemoveAll(s => ReferenceEquals(s.Conn, conn) && (id == null || s.Id == id));
                // Only one linger timer exists at a time; a second drain while it is pending
                // reuses it rather than resetting the 5 s window.
                if (Subs.Count == 0 && _child != null && _linger == null)
                    _linger = new Timer(_ => { lock (Gate) { if (Subs.Count == 0) StopChild(); _linger?.Dispose(); _linger = null; } },
                        null, 5000, Timeout.Infinite);
            }
        }

        public static void StopAll()
        {
            lock (Gate) { Subs.Clear(); StopChild(); }
        }

        private static void StopChild()
        {
            var p = _child; _child = null;
            if (p == null) return;
            // Closing stdin comes first so the helper can exit on its own; Kill is used only if it
            // has not exited within 3 s.
            try { p.StandardInput.Close(); } catch { }     // graceful first: close the helper's stdin
            try { if (!p.WaitForExit(3000)) p.Kill(); } catch { }
            Log.Info("sensors helper stopped");
        }
    }
}
