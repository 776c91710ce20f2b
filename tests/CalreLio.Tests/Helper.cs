using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace CalreLio.Tests
{
    // The tests that start sensors.exe, or look for it among the processes, run one at a time.
    [Xunit.CollectionDefinition("processes")]
    public class Processes { }

    // Runs a program of the build's output as the service starts its helper (a managed .exe runs
    // through mono here) and stamps each line it prints with the time it arrived.
    internal sealed class Child : IDisposable
    {
        public readonly Process Process;
        public readonly List<Tuple<long, string>> Lines = new List<Tuple<long, string>>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _read;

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

        // A pipe client of the service, run from the service's folder: this test assembly's Main.
        public static Child PipeClient() { return new Child(Out("CalreLio.Tests.exe"), ""); }

        // Waits until the child has printed n lines, or throws after the timeout.
        public List<Tuple<long, string>> WaitLines(int n, int timeoutMs = 15000)
        {
            var until = _clock.ElapsedMilliseconds + timeoutMs;
            while (_clock.ElapsedMilliseconds < until)
            {
                lock (Lines) if (Lines.Count >= n) return new List<Tuple<long, string>>(Lines);
                Thread.Sleep(20);
            }
            throw new TimeoutException("only " + Lines.Count + " of " + n + " lines");
        }

        public void Send(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

        // The next line not read yet, or null when none comes within the timeout.
        public string Next(int timeoutMs = 15000)
        {
            try { return WaitLines(_read + 1, timeoutMs)[_read++].Item2; }
            catch (TimeoutException) { return null; }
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

        // The sensors.exe children of a process: pid and command line.
        public static List<Tuple<int, string>> Helpers(int parent)
        {
            var found = new List<Tuple<int, string>>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    var stat = File.ReadAllText(dir + "/stat");
                    var ppid = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                    var cmdline = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Trim();
                    if (ppid == parent && cmdline.Contains("sensors.exe")) found.Add(Tuple.Create(int.Parse(Path.GetFileName(dir)), cmdline));
                }
                catch (Exception) { }
            }
            return found;
        }
    }

    // `mono CalreLio.Tests.exe`: a pipe client that passes its stdin lines to the service's pipe and
    // the pipe's lines to stdout, and hangs up when stdin closes.
    internal static class PipeRelay
    {
        private static void Main()
        {
            using (var pipe = new NamedPipeClientStream(".", CalreLio.Service.Paths.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var toPipe = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                new Thread(() =>
                {
                    string line;
                    try { while ((line = Console.ReadLine()) != null) toPipe.WriteLine(line); } catch (IOException) { }
                    pipe.Dispose();
                }) { IsBackground = true }.Start();
                try
                {
                    var fromPipe = new StreamReader(pipe);
                    string line;
                    while ((line = fromPipe.ReadLine()) != null) Console.WriteLine(line);
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
