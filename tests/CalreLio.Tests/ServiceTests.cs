/*
 * Tests the service's pipe protocol, mostly against a PipeServer run inside this test process.
 * PipeRelay clients send the JSON requests, and /proc is read to count sensors.exe children. Tests
 * that need the server call Serve, and Dispose stops it and calls Sensors.StopAll as OnStop would,
 * so no helper outlives a test. One test instead runs the whole service under mono-service and
 * checks that stopping it ends its helper. The rest cover helper sharing, restart after a crash,
 * the linger after the last unsubscribe, error answers, refusing a client outside the service
 * folder, and the trust list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CalreLio.Service;
using Xunit;

namespace CalreLio.Tests
{
    [Collection("processes")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Helpers started by the in-process server are children of this process, so
        /// Child.Helpers(Me) finds them.
        /// </summary>
        private static readonly int Me = Process.GetCurrentProcess().Id;
        private PipeServer _server;

        // The pipe server in this process, as the service's OnStart starts it.
        private void Serve()
        {
            _server = new PipeServer(Paths.PipeName);
            _server.Start();
        }

        // As OnStop.
        public void Dispose()
        {
            _server?.Stop();
            CalreLio.Service.Sensors.StopAll();
        }

        /// <summary>
        /// The interval text is spliced in as it stands and must start with a comma: Sub("2",
        /// ",\"intervalMs\":500") gives {"id":"2","op":"subscribe","intervalMs":500}.
        /// </summary>
        private static string Sub(string id, string interval = "") { return "{\"id\":\"" + id + "\",\"op\":\"subscribe\"" + interval + "}"; }

        private static Tuple<int, string> OneHelper(int parent)
        {
            // Polls for up to 50 × 100 ms = 5 s until exactly one helper shows; Assert.Single then
            // fails on none or several.
            for (var i = 0; i < 50 && Child.Helpers(parent).Count != 1; i++) Thread.Sleep(100);
            return Assert.Single(Child.Helpers(parent));
        }

        private static bool Alive(int pid)
        {
            // The first character after the ")" that closes the command name is the process state;
            // a killed but unreaped child shows 'Z' and counts as dead, and a vanished /proc entry
            // throws an IOException, which also counts as dead.
            try { return File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z'; }
            catch (IOException) { return false; }
        }

        [Fact]
        public void StartsUnderMonoServiceAnswersAndItsStopEndsTheHelper()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var lockFile = Path.Combine(Path.GetTempPath(), "calrelio-test-" + Me + ".lock");
            File.Delete(lockFile);
            // The loop below waits up to 10 s for the lock file, whose text is the service's pid.
            Process.Start("mono-service", "-l:" + lockFile + " -d:" + dir + " CalreLio.Service.exe").WaitForExit();
            for (var i = 0; i < 100 && !File.Exists(lockFile); i++) Thread.Sleep(100);
            var service = int.Parse(File.ReadAllText(lockFile).Trim());
            try
            {
                using (var client = Child.PipeClient())
                {
                    client.Send(Sub("7", ",\"intervalMs\":1000"));
                    Assert.StartsWith("{\"id\":\"7\",\"frame\":{\"ok\":true", client.Next());
                    var helper = OneHelper(service);
                    // A plain kill sends SIGTERM, which makes mono-service stop the service.
                    Process.Start("kill", service.ToString()).WaitForExit();
                    // mono-service removes its lock file once OnStop has returned; Mono's own
                    // shutdown can then wait on an idle pool thread for up to a minute.
                    for (var i = 0; i < 150 && File.Exists(lockFile); i++) Thread.Sleep(100);
                    Assert.False(File.Exists(lockFile));
                    // Once the lock file is gone, the helper has 3 s to be gone too.
                    for (var i = 0; i < 30 && Alive(helper.Item1); i++) Thread.Sleep(100);
                    Assert.False(Alive(helper.Item1));
                }
            }
            finally
            {
                // If the test failed before the service ended, it is killed outright so it cannot
                // hold the pipe name for later tests.
                if (Alive(service)) Process.Start("kill", "-9 " + service).WaitForExit();
                File.Delete(lockFile);
            }
        }

        [Fact]
        public void SubscribersShareOneHelperAtTheFastestClampedInterval()
        {
            Serve();
            using (var a = Child.PipeClient())
            using (var b = Child.PipeClient())
            {
                // No interval is 10000 ms; 500 is taken as 1000 and restarts the helper; 3000 shares it.
                a.Send(Sub("1"));
                // With no intervalMs, the helper runs at 10000 ms.
                Assert.EndsWith("--watch 10000", OneHelper(Me).Item2);
                b.Send(Sub("2", ",\"intervalMs\":500"));
                Thread.Sleep(1500);
                a.Send(Sub("3", ",\"intervalMs\":3000"));
                var helper = OneHelper(Me);
                // 500 was clamped to 1000, which is faster than 10000, so the helper restarted
                // with --watch 1000; 3000 is slower and changed nothing.
                Assert.EndsWith("--watch 1000", helper.Item2);
                // Six intervals between frames as they arrived, past the restart's first frames,
                // which can come together.
                var frames = b.WaitLines(b.Lines.Count + 8);
                Assert.All(frames.Skip(frames.Count - 7), f => Assert.StartsWith("{\"id\":\"2\",\"frame\":{\"ok\":true", f.Item2));
                // The last seven frames span six 1000 ms intervals, hence the 5000 to 7500 ms
                // range.
                Assert.InRange(frames[frames.Count - 1].Item1 - frames[frames.Count - 7].Item1, 5000, 7500);
                // The same pid and command line show that the third subscription did not restart
                // the helper.
                Assert.Equal(helper, OneHelper(Me));
            }
        }

        [Fact]
        public void AnUnknownOpIsBadArgsAndAMissingHelperIsNotFound()
        {
            Serve();
            // This is the file the server would start; moving it away makes the next subscribe
            // fail.
            var exe = Paths.SensorsExeResolved();
            using (var client = Child.PipeClient())
            {
                client.Send("{\"id\":\"4\",\"op\":\"reboot\"}");
                // The detail names the field at fault.
                Assert.Equal("{\"id\":\"4\",\"error\":\"bad-args\",\"detail\":\"op\"}", client.Next());
                File.Move(exe, exe + ".away");
                try
                {
                    client.Send(Sub("5", ",\"intervalMs\":1000"));
                    Assert.Equal("{\"id\":\"5\",\"error\":\"not-found\",\"detail\":\"sensors.exe\"}", client.Next());
                }
                finally { File.Move(exe + ".away", exe); }
                // A helper that failed to start leaves no child behind.
                Assert.Empty(Child.Helpers(Me));
            }
        }

        [Fact]
        public void AHelperThatDiesIsStartedAgainAfterThreeSeconds()
        {
            Serve();
            using (var client = Child.PipeClient())
            {
                client.Send(Sub("7", ",\"intervalMs\":1000"));
                var first = OneHelper(Me);
                Assert.NotNull(client.Next());
                Process.GetProcessById(first.Item1).Kill();
                Thread.Sleep(2000);
                // Two seconds after the kill, the helper is still in its 3 s wait, so there is
                // none yet; OneHelper's 5 s of polling then finds the new one.
                Assert.Empty(Child.Helpers(Me));
                var second = OneHelper(Me);
                Assert.NotEqual(first.Item1, second.Item1);
                // Drains the frames already relayed, so that the next line comes from the new
                // helper.
                while (client.Next(100) != null) { }
                Assert.StartsWith("{\"id\":\"7\",\"frame\":{\"ok\":true", client.Next());
            }
        }

        [Fact]
        public void UnsubscribeSettlesBothJobsAndTheLastOneOutStopsTheHelperAfterTheLinger()
        {
            Serve();
            using (var client = Child.PipeClient())
            {
                client.Send(Sub("7", ",\"intervalMs\":1000"));
                Assert.NotNull(client.Next());
                client.Send("{\"id\":\"8\",\"op\":\"unsubscribe\",\"of\":\"7\"}");
                string line;
                // Frames can still arrive before the unsubscribe takes effect, so they are skipped
                // until the first other line.
                while ((line = client.Next()).Contains("\"frame\"")) { }
                Assert.Equal("{\"id\":\"7\",\"done\":0}", line);
                // The ended subscription's done comes before the answer to the unsubscribe request
                // itself.
                Assert.Equal("{\"id\":\"8\",\"done\":0}", client.Next());
                Assert.Null(client.Next(2500));
                // No frames come for 2.5 s, yet the helper is still alive during its linger.
                Assert.Single(Child.Helpers(Me));
                Thread.Sleep(4000);
                // It is gone within 6.5 s of the unsubscribe.
                Assert.Empty(Child.Helpers(Me));
            }
        }

        [Fact]
        public void AClosedConnectionEndsItsSubscriptions()
        {
            Serve();
            using (var client = Child.PipeClient())
            {
                client.Send(Sub("7", ",\"intervalMs\":1000"));
                client.Send(Sub("8", ",\"intervalMs\":1000"));
                Assert.NotNull(client.Next());
            }
            Thread.Sleep(3000);
            // At 3 s the helper is still lingering, and by 7 s it is gone.
            Assert.Single(Child.Helpers(Me));
            Thread.Sleep(4000);
            Assert.Empty(Child.Helpers(Me));
        }

        [Fact]
        public void AClientOutsideTheServiceFolderIsRefused()
        {
            Serve();
            // On Unix a .NET named pipe is a Unix socket at this path in the temp folder, so a
            // non-.NET client can connect to it directly.
            var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Paths.PipeName);
            // python3 sends a subscribe straight to the socket; its executable lies outside the
            // service folder, so the server must refuse it.
            var python = Process.Start(new ProcessStartInfo("python3", "-c \"import socket,sys\ns=socket.socket(socket.AF_UNIX)\ns.connect(sys.argv[1])\ns.sendall(b'{\\\"id\\\":\\\"7\\\",\\\"op\\\":\\\"subscribe\\\"}\\n')\ntry:\n  print(repr(s.recv(100)))\nexcept ConnectionResetError:\n  print('reset')\" " + socket)
            { UseShellExecute = false, RedirectStandardOutput = true });
            var answer = python.StandardOutput.ReadToEnd().Trim();
            python.WaitForExit();
            // A refused client either reads an empty result (b'') or has its connection reset.
            Assert.Contains(answer, new[] { "b''", "reset" });
            // The warning names the refused client's executable path.
            Assert.Matches("WARN pipe: refused a client - /.*/python3", File.ReadAllText(Paths.LogFile));
            Assert.Empty(Child.Helpers(Me));
        }

        [Fact]
        public void TheTrustListCountsOnlyExecutablesAndIsRefusedWhenItsOwnerCannotBeRead()
        {
            const string refused = " is not owned by SYSTEM or an administrator";
            var dir = Path.Combine(Path.GetTempPath(), "calrelio-trusted-" + Me);
            Directory.CreateDirectory(dir);
            File.Delete(Paths.TrustedClientsFile);
            // With no trust list file, only the service folder is allowed.
            Assert.False(Trust.IsAllowedClient(Path.Combine(dir, "a.exe")));
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.TrustedClientsFile));
            File.WriteAllText(Paths.TrustedClientsFile, dir + " # tools\n");
            try
            {
                // The listed folder still does not admit a file that is not an executable.
                Assert.False(Trust.IsAllowedClient(Path.Combine(dir, "a.sh")));
                Assert.False(Trust.IsAllowedClient(Path.Combine(dir, "a.exe")));
                // Here the file's owner cannot be read as SYSTEM or an administrator, so the whole
                // list is ignored with a warning, and a.exe is refused as well.
                Assert.Contains("WARN trust list ignored - " + Paths.TrustedClientsFile + refused, File.ReadAllText(Paths.LogFile));
                // Deleted and put back unchanged, as a copy keeps the write time: it is read again.
                var refusals = Regex.Matches(File.ReadAllText(Paths.LogFile), refused).Count;
                var written = File.GetLastWriteTimeUtc(Paths.TrustedClientsFile);
                File.Delete(Paths.TrustedClientsFile);
                // The missing file logs no refusal.
                Assert.False(Trust.IsAllowedClient(Path.Combine(dir, "a.exe")));
                File.WriteAllText(Paths.TrustedClientsFile, dir + " # tools\n");
                File.SetLastWriteTimeUtc(Paths.TrustedClientsFile, written);
                Assert.False(Trust.IsAllowedClient(Path.Combine(dir, "a.exe")));
                // The file put back with its old write time is read again, which gives exactly one
                // more warning, so deleting the file is noticed even when the write time is
                // unchanged.
                Assert.Equal(refusals + 1, Regex.Matches(File.ReadAllText(Paths.LogFile), refused).Count);
            }
            finally { File.Delete(Paths.TrustedClientsFile); }
        }
    }
}
