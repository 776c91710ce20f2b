/*
 * Tests UpdateService and its helpers against an HttpListener on a free loopback port. The
 * constructor points UpdateService.Server at the listener and starts a background thread. That
 * thread logs each request's Range header in _ranges and hands the request to _handle, which each
 * test sets before calling UpdateService. The tests cover the manifest check and version compare,
 * retries against an unreachable server, a resumed download, cancellation, checksum failure, the
 * installer's exit code, legal pages, error classification into keys held by both string tables,
 * notes fallback and Options parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalreLio.Updater;
using Xunit;

namespace CalreLio.Tests
{
    // What runs outside WPF: UpdateService against a small update server on 127.0.0.1, UpdateError,
    // ReleaseInfo, Strings and Options.
    public class UpdaterTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// One entry per request, in arrival order; a request without a Range header is logged as
        /// "".
        /// </summary>
        private readonly List<string> _ranges = new List<string>();
        /// <summary>
        /// Read anew for each request, so a test can swap it between calls.
        /// </summary>
        private Action<HttpListenerContext> _handle;

        public UpdaterTests()
        {
            var port = FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            UpdateService.Server = "http://127.0.0.1:" + port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = _listener.GetContext();
                        lock (_ranges) _ranges.Add(ctx.Request.Headers["Range"] ?? "");
                        // An exception from _handle, such as a failed Assert, is swallowed here
                        // and skips Close, so it shows only through what UpdateService receives.
                        try { _handle(ctx); ctx.Response.Close(); } catch (Exception) { }
                    }
                }
                catch (Exception) { /* the listener stopped */ }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends the serving thread.
        /// </summary>
        public void Dispose() { _listener.Close(); }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port; stopping the listener right away frees it for
            // the HttpListener, or leaves it closed for the unreachable-server test.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void Send(HttpListenerContext ctx, string text, int status = 200)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public async Task CheckReadsTheManifestAndComparesTheVersion()
        {
            var version = "2.4.10";
            _handle = ctx =>
            {
                // The manifest is fetched from /updates/latest.json.
                Assert.Equal("/updates/latest.json", ctx.Request.Url.AbsolutePath);
                Send(ctx, "{\"Version\":\"" + version + "\",\"Size\":86000000,\"Url\":\"http://x/setup.exe\",\"Sha256\":\"ab\",\"NotesEn\":\"Faster\"}");
            };
            // The first argument is the retry callback, ignored here.
            var newer = await UpdateService.CheckAsync(a => { }, CancellationToken.None);
            Assert.Equal(86000000L, newer.Size);
            // NotesHe is absent from the manifest, so Hebrew falls back to the English notes.
            Assert.Equal("Faster", newer.NotesFor("he"));
            // An absent field reads as "" rather than null.
            Assert.Equal("", newer.NotesHe);
            // Components compare as numbers: 10 > 9, although "10" < "9" as text.
            Assert.True(UpdateService.Compare(newer.Version, "2.4.9") > 0);
            // The handler captures version, so the next check sees 2.4.9.
            version = "2.4.9";
            var same = await UpdateService.CheckAsync(a => { }, CancellationToken.None);
            Assert.Equal(0, UpdateService.Compare(same.Version, "2.4.9"));
        }

        [Fact]
        public async Task AServerThatCannotBeReachedFailsAsAConnectionErrorAfterThreeAttempts()
        {
            UpdateService.Server = "http://127.0.0.1:" + FreePort();
            var retries = new List<int>();
            var e = await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.CheckAsync(retries.Add, CancellationToken.None));
            Assert.Equal("connection", UpdateError.Classify(e).Code);
            // Three attempts report the numbers 2 and 3 to the callback, one before each retry.
            Assert.Equal(new[] { 2, 3 }, retries);
        }

        [Fact]
        public async Task ADroppedDownloadResumesWithARangeRequest()
        {
            // 300000 bytes of the pattern (byte)(i × 7), so a chunk put at the wrong offset would
            // not compare equal.
            var data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long retriedAt = 0, resumedAt = 0;
            _handle = ctx =>
            {
                var range = ctx.Request.Headers["Range"];
                // Overwritten on every request, so it ends as the time of the resumed request.
                resumedAt = clock.ElapsedMilliseconds;
                if (range == null)
                {
                    // Promises the whole file, sends a third of it and drops the connection.
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, 100000);
                    ctx.Response.OutputStream.Flush();
                    // The promised length is 300000 but only 100000 bytes arrive before the abort,
                    // so the client sees a short body.
                    ctx.Response.Abort();
                    return;
                }
                // "bytes=100000-" gives 100000, and the reply then carries Content-Range "bytes
                // 100000-299999/300000".
                var from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                ctx.Response.StatusCode = 206;
                ctx.Response.Headers["Content-Range"] = "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length;
                ctx.Response.ContentLength64 = data.Length - from;
                ctx.Response.OutputStream.Write(data, from, data.Length - from);
            };
            var info = new ReleaseInfo { Version = "9.9.9-resume", Size = data.Length, Url = UpdateService.Server + "/setup.exe" };
            // Clears any earlier file for this version, so the first request carries no Range, as
            // _ranges expects.
            File.Delete(Path.Combine(Path.GetTempPath(), "CalreLio-9.9.9-resume-setup.exe"));
            var retries = new List<int>();
            long last = 0;
            // Progress reports bytes got so far and the total, which must always be the full
            // length.
            var path = await UpdateService.DownloadAsync(info, (got, total) => { Assert.Equal(data.Length, total); last = got; },
                a => { retries.Add(a); retriedAt = clock.ElapsedMilliseconds; }, CancellationToken.None);
            try
            {
                Assert.Equal(data, File.ReadAllBytes(path));
                Assert.Equal(new[] { 2 }, retries);
                // The retry asked only for the bytes the first request did not bring.
                Assert.Equal(new[] { "", "bytes=100000-" }, _ranges);
                Assert.Equal(data.Length, last);
                // The attempt is reported when its 2 s wait begins, not as the request goes out.
                Assert.True(resumedAt - retriedAt > 1000, retriedAt + " ms -> " + resumedAt + " ms");
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task ACancelledDownloadIsClassifiedAsCancelled()
        {
            _handle = ctx =>
            {
                ctx.Response.ContentLength64 = 1000;
                ctx.Response.OutputStream.Write(new byte[10], 0, 10);
                ctx.Response.OutputStream.Flush();
                // Sends 10 of the promised 1000 bytes and then stalls far past the 1 s
                // cancellation.
                Thread.Sleep(20000);
            };
            var info = new ReleaseInfo { Version = "9.9.9-cancel", Size = 1000, Url = UpdateService.Server + "/setup.exe" };
            using (var cts = new CancellationTokenSource(1000))
            {
                var e = await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.DownloadAsync(info, (a, b) => { }, a => { }, cts.Token));
                // Whatever exception the cancelled read throws is sorted as cancelled.
                Assert.Equal("cancelled", UpdateError.Classify(e).Code);
            }
            File.Delete(Path.Combine(Path.GetTempPath(), "CalreLio-9.9.9-cancel-setup.exe"));
        }

        [Fact]
        public async Task AChecksumMismatchDeletesTheFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The first call passes, and the second, with all zeros, must fail.
            await UpdateService.VerifyAsync(path, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD");
            var e = await Assert.ThrowsAsync<UpdateException>(() => UpdateService.VerifyAsync(path, "00" + new string('0', 62)));
            Assert.Equal("corrupt", e.Code);
            // A mismatch deletes the downloaded file.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task TheInstallersExitCodeIsReturned()
        {
            var path = Path.Combine(Path.GetTempPath(), "calrelio-setup-" + Guid.NewGuid().ToString("N") + ".sh");
            // A script that exits 3, made executable so InstallAsync can run it directly.
            File.WriteAllText(path, "#!/bin/sh\nexit 3\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            try { Assert.Equal(3, await UpdateService.InstallAsync(path)); }
            finally { File.Delete(path); }
            // A path that cannot be run is an UpdateException with the code exec.
            var e = await Assert.ThrowsAsync<UpdateException>(() => UpdateService.InstallAsync(path + ".gone"));
            Assert.Equal("exec", e.Code);
        }

        [Fact]
        public async Task ALegalDocumentIsLoadedOrFails()
        {
            _handle = ctx =>
            {
                // The title echoes the lang query, which shows that the language is passed on; any
                // other path is a 404.
                if (ctx.Request.Url.AbsolutePath == "/legal/terms") Send(ctx, "{\"title\":\"Terms of use (" + ctx.Request.QueryString["lang"] + ")\",\"text\":\"Be kind.\"}");
                else Send(ctx, "", 404);
            };
            var page = await UpdateService.LegalAsync("terms", "en");
            Assert.Equal(Tuple.Create("Terms of use (en)", "Be kind."), page);
            var e = await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.LegalAsync("privacy", "en"));
            // A 404 for a legal page is sorted as notfound.
            Assert.Equal("notfound", UpdateError.Classify(e).Code);
        }

        [Fact]
        public async Task ClassifySortsServerAnswersAndLocalFailuresIntoKeysBothTablesHold()
        {
            // Makes every request fail with the given status and returns the code of the exception
            // CheckAsync throws.
            async Task<string> Answer(int status)
            {
                _handle = ctx => Send(ctx, "", status);
                return UpdateError.Classify(await Assert.ThrowsAnyAsync<Exception>(() => UpdateService.CheckAsync(a => { }, CancellationToken.None))).Code;
            }
            var codes = new[]
            {
                await Answer(404),
                await Answer(503),
                await Answer(403),
                UpdateError.Classify(new WebException("x", WebExceptionStatus.NameResolutionFailure)).Code,
                UpdateError.Classify(new WebException("x", WebExceptionStatus.Timeout)).Code,
                UpdateError.Classify(new WebException("x", WebExceptionStatus.TrustFailure)).Code,
                UpdateError.Classify(new WebException("x", WebExceptionStatus.RequestCanceled)).Code,
                UpdateError.Classify(new WebException("x", WebExceptionStatus.UnknownError)).Code,
                UpdateError.Classify(new TaskCanceledException()).Code,
                UpdateError.Classify(new IOException("full", unchecked((int)0x80070070))).Code,
                UpdateError.Classify(new IOException("x")).Code,
                UpdateError.Classify(new UnauthorizedAccessException()).Code,
                UpdateError.Classify(new UpdateException("still_running")).Code,
                UpdateError.Classify(new InvalidOperationException()).Code,
            };
            // RequestCanceled and TaskCanceledException both map to cancelled, and UnknownError
            // maps to connection. The IOException with that HResult is disk_full, while other
            // IOExceptions and UnauthorizedAccessException are disk. An UpdateException keeps its
            // own code, and anything else is unknown.
            Assert.Equal(new[] { "notfound", "server", "http", "offline", "timeout", "tls", "cancelled", "connection", "cancelled", "disk_full", "disk", "disk", "still_running", "unknown" }, codes);
            foreach (var code in codes)
            {
                // The text must differ from the key, so a table that only gives back the key
                // counts as missing it.
                Assert.NotEqual("err_" + code, Strings.English["err_" + code]);
                Assert.NotEqual("err_" + code, Strings.Hebrew["err_" + code]);
            }
        }

        [Fact]
        public void CompareOrdersDottedNumbers()
        {
            Assert.True(UpdateService.Compare("2.4.10", "2.4.9") > 0);
            Assert.True(UpdateService.Compare("2.4", "2.4.1") < 0);
            Assert.Equal(0, UpdateService.Compare("2.4.0.0", "2.4"));
        }

        [Fact]
        public void NotesFallBackToTheOtherLanguage()
        {
            // Whitespace-only notes count as missing.
            Assert.Equal("he", new ReleaseInfo { NotesHe = "he", NotesEn = " " }.NotesFor("en"));
            Assert.Equal("en", new ReleaseInfo { NotesHe = "", NotesEn = "en" }.NotesFor("he"));
            // A language other than en gets the Hebrew notes.
            Assert.Equal("he", new ReleaseInfo { NotesHe = "he", NotesEn = "en" }.NotesFor("fr"));
        }

        [Fact]
        public void OptionsReadTheCommandLineTheAppStartsTheUpdaterWith()
        {
            // --pid is read as an int, --demo stands alone as a flag, and --demo-fail takes the
            // next word as its value.
            var o = Options.Parse(new[] { "--lang", "en", "--version", "1.2.3", "--pid", "4242", "--exe", "/opt/CalreLio.exe", "--demo", "--demo-fail", "verify" });
            Assert.Equal(new object[] { "en", "1.2.3", 4242, "/opt/CalreLio.exe", true, "verify" }, new object[] { o.Lang, o.CurrentVersion, o.AppPid, o.AppExe, o.Demo, o.DemoFail });
        }
    }
}
