using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CalreLio.Tests
{
    // Runs a program of the build's output as the service starts its helper (a managed .exe runs
    // through mono here) and stamps each line it prints with the time it arrived.
    internal sealed class Child : IDisposable
    {
        public readonly Process Process;
        public readonly List<Tuple<long, string>> Lines = new List<Tuple<long, string>>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public Child(string file, string args)
        {
            Process = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Lines) Lines.Add(Tuple.Create(_clock.ElapsedMilliseconds, e.Data)); };
            Process.BeginOutputReadLine();
        }

        public static string Out(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        // Waits until the child has printed n lines, or throws after the timeout.
        public List<Tuple<long, string>> WaitLines(int n, int timeoutMs = 15000)
        {
            var until = _clock.ElapsedMilliseconds + timeoutMs;
            while (_clock.ElapsedMilliseconds < until)
            {
                lock (Lines) if (Lines.Count >= n) return new List<Tuple<long, string>>(Lines);
                System.Threading.Thread.Sleep(20);
            }
            throw new TimeoutException("only " + Lines.Count + " of " + n + " lines");
        }

        // Closes stdin and returns the exit code.
        public int End(int timeoutMs = 10000)
        {
            Process.StandardInput.Close();
            if (!Process.WaitForExit(timeoutMs)) throw new TimeoutException("still running");
            Process.WaitForExit();
            return Process.ExitCode;
        }

        public void Dispose()
        {
            try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { }
            Process.Dispose();
        }
    }
}
