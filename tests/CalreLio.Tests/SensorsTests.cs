/*
 * Starts sensors.exe as a child process and checks what it prints. One poll gives a single JSON
 * document with the CPU load and clock, and --memory adds the memory load. --watch repeats the
 * document at a clamped interval, and a failed Open gives an error document with exit code 2.
 * Child stamps each line with its arrival time, so the watch tests measure the gaps between those
 * stamps. The class is in the "processes" collection, so its tests never overlap the service
 * tests' helpers.
 */
using System.Linq;
using Xunit;

namespace CalreLio.Tests
{
    [Collection("processes")]
    public class SensorsTests
    {
        private static Child Sensors(string args) { return new Child(Child.Out("sensors.exe"), args); }

        // Runs to its end without closing stdin; the one-pass modes never read it.
        private static string[] Once(string args)
        {
            using (var c = Sensors(args))
            {
                Assert.True(c.Process.WaitForExit(15000));
                // The untimed WaitForExit also waits for the redirected output to be read to its
                // end, so Lines is complete before it is copied.
                c.Process.WaitForExit();
                Assert.Equal(0, c.Process.ExitCode);
                return c.Lines.Select(l => l.Item2).ToArray();
            }
        }

        [Fact]
        public void OnePollPrintsOneDocumentWithTheCpuLoadAndClock()
        {
            var doc = Assert.Single(Once(""));
            Assert.StartsWith("{\"ok\":true,\"admin\":", doc);
            Assert.Contains("\"kind\":\"Load\",\"hw\":", doc);
            Assert.Contains("\"kind\":\"Clock\",\"hw\":", doc);
            Assert.Contains("\"hwType\":\"Cpu\"", doc);
            Assert.DoesNotContain("\"hwType\":\"Memory\"", doc);
        }

        [Fact]
        public void MemoryAddsTheMemoryLoad()
        {
            Assert.Contains("\"kind\":\"Load\",\"hw\":\"Generic Memory\",\"hwType\":\"Memory\"", Assert.Single(Once("--memory")));
        }

        [Fact]
        public void WatchPrintsOneDocumentEachIntervalUntilStdinCloses()
        {
            using (var c = Sensors("--watch 1000"))
            {
                var lines = c.WaitLines(3);
                // The gap between the first two lines is skipped because it includes start-up; the
                // gap from the second to the third must be one 1000 ms interval, give or take.
                Assert.InRange(lines[2].Item1 - lines[1].Item1, 900, 1600);
                Assert.All(lines, l => Assert.StartsWith("{\"ok\":true", l.Item2));
                Assert.Equal(0, c.End());
            }
        }

        [Fact]
        public void WatchClampsTheIntervalTo500AndSkipsANonNumber()
        {
            using (var fast = Sensors("--watch 100"))
            using (var flag = Sensors("--watch --memory"))
            {
                var f = fast.WaitLines(3);
                // 100 is clamped up to 500, so the gap falls near 500 ms.
                Assert.InRange(f[2].Item1 - f[1].Item1, 450, 1000);
                var m = flag.WaitLines(2);
                // "--memory" is not a number, so it does not become the interval; the gap of about
                // 2000 ms is the default, and the next assert shows the flag still took effect.
                Assert.InRange(m[1].Item1 - m[0].Item1, 1900, 2600);
                Assert.Contains("\"hwType\":\"Memory\"", m[1].Item2);
                Assert.Equal(0, fast.End());
                Assert.Equal(0, flag.End());
            }
        }

        [Fact]
        public void OnceAfterWatchPollsOnce()
        {
            // --once after --watch wins: one document and a clean exit, with stdin never closed.
            Assert.Single(Once("--watch 1000 --once"));
        }

        [Fact]
        public void OpenFailureGivesTheErrorDocumentAndExitCode2()
        {
            // /proc/stat, emptied for this child alone in its own mount namespace, makes Open throw.
            using (var c = new Child("unshare", "-m sh -c 'mount --bind /dev/null /proc/stat && exec mono \"$0\"' " + Child.Out("sensors.exe")))
            {
                Assert.True(c.Process.WaitForExit(15000));
                c.Process.WaitForExit();
                Assert.Equal(2, c.Process.ExitCode);
                // Open's failure text is the whole error field, and nothing else is printed.
                Assert.Equal("{\"ok\":false,\"error\":\"/proc/stat holds no cpu lines\"}", Assert.Single(c.Lines).Item2);
            }
        }
    }
}
