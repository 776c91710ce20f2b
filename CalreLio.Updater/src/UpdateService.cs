using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;

namespace CalreLio.Updater
{
    // The work behind the wizard: the release manifest, the download, the checksum, the app's
    // processes, the installer and the legal documents. Network failures surface as the
    // WebExceptions that UpdateError.Classify sorts.
    public static class UpdateService
    {
        // The update server, as the window shows it.
        public static string Server = "https://support.example";

        public const int Attempts = 3;
        private const int TimeoutMs = 30000;
        private const int RetryDelayMs = 2000;

        // The release manifest: JSON with ReleaseInfo's field names.
        public static Task<ReleaseInfo> CheckAsync(Action<int> onRetry, CancellationToken token)
        {
            return WithRetries(() => Read<ReleaseInfo>(GetText(Server + "/updates/latest.json", token)), onRetry, token);
        }

        // Dotted numeric order: "2.4.10" comes after "2.4.9"; a missing part counts as 0.
        public static int Compare(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (c != 0) return c;
            }
            return 0;
        }

        private static long[] Parts(string version)
        {
            return (version ?? "").Split('.').Select(p => long.TryParse(p.Trim(), out var n) ? n : 0).ToArray();
        }

        // The installer to a file in the temp folder. Each attempt resumes from the bytes already on
        // disk with a Range request; a dropped or stalled connection is tried again, three
        // attempts in all.
        public static Task<string> DownloadAsync(ReleaseInfo info, Action<long, long> progress, Action<int> onRetry, CancellationToken token)
        {
            var path = Path.Combine(Path.GetTempPath(), "CalreLio-" + info.Version + "-setup.exe");
            return WithRetries(() => { Fetch(info.Url, path, info.Size, progress, token); return path; }, onRetry, token);
        }

        private static async Task<T> WithRetries<T>(Func<T> work, Action<int> onRetry, CancellationToken token)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await Task.Run(work, token);
                }
                catch (Exception e) when (attempt < Attempts && !token.IsCancellationRequested && IsDropped(e))
                {
                    // The next attempt is shown for the length of its wait.
                    onRetry(attempt + 1);
                    await Task.Delay(RetryDelayMs, token);
                }
            }
        }

        private static bool IsDropped(Exception e)
        {
            var code = UpdateError.Classify(e).Code;
            return code == "connection" || code == "timeout";
        }

        private static void Fetch(string url, string path, long size, Action<long, long> progress, CancellationToken token)
        {
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (size > 0 && have >= size) { progress(have, size); return; }
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = TimeoutMs;
            if (have > 0) request.AddRange(have);
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)Respond(request, token))
            using (var body = response.GetResponseStream())
            {
                // A server that ignores the range sends the whole file again.
                if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                var total = response.ContentLength >= 0 ? have + response.ContentLength : size;
                using (var file = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[81920];
                    var received = have;
                    progress(received, total);
                    for (int n; (n = Receive(body, buffer, token)) > 0;)
                    {
                        file.Write(buffer, 0, n);
                        received += n;
                        progress(received, total);
                    }
                    if (total > 0 && received < total)
                        throw new WebException("the connection closed at " + received + " of " + total + " bytes", WebExceptionStatus.ConnectionClosed);
                }
            }
        }

        private static WebResponse Respond(WebRequest request, CancellationToken token)
        {
            try { return request.GetResponse(); }
            catch (WebException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }

        // A read from the network that fails is a dropped connection, not a disk error.
        private static int Receive(Stream body, byte[] buffer, CancellationToken token)
        {
            try { return body.Read(buffer, 0, buffer.Length); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            catch (IOException e) { throw e.InnerException as WebException ?? new WebException(e.Message, e, WebExceptionStatus.ReceiveFailure, null); }
        }

        private static string GetText(string url, CancellationToken token)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = request.ReadWriteTimeout = TimeoutMs;
            using (token.Register(request.Abort))
            using (var response = Respond(request, token))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                try { return reader.ReadToEnd(); }
                catch (IOException e) { throw e.InnerException as WebException ?? new WebException(e.Message, e, WebExceptionStatus.ReceiveFailure, null); }
            }
        }

        private static T Read<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)serializer.ReadObject(stream);
        }

        // The file's SHA-256 against the release's; a file that differs is deleted.
        public static Task VerifyAsync(string path, string sha256)
        {
            return Task.Run(() =>
            {
                string actual;
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(path))
                    actual = string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
                if (string.Equals(actual, (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;
                File.Delete(path);
                throw new UpdateException("corrupt");
            });
        }

        // True when the process exited within the timeout, or there is no such process.
        public static Task<bool> WaitForExitAsync(int pid, TimeSpan timeout)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var p = Process.GetProcessById(pid)) return p.WaitForExit((int)timeout.TotalMilliseconds);
                }
                catch (ArgumentException) { return true; }
            });
        }

        // The running instances of the app, by its path. One whose path cannot be read counts by
        // its name.
        private static List<Process> Running(string exe)
        {
            var found = new List<Process>();
            if (string.IsNullOrWhiteSpace(exe)) return found;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                string image;
                try { image = p.MainModule.FileName; }
                catch (Exception) { image = exe; }
                if (string.Equals(Path.GetFullPath(image), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) found.Add(p);
                else p.Dispose();
            }
            return found;
        }

        public static bool AnyRunning(string exe)
        {
            var running = Running(exe);
            running.ForEach(p => p.Dispose());
            return running.Count > 0;
        }

        // True once no instance of the app is left, polled until the timeout.
        public static async Task<bool> WaitForAppClosedAsync(string exe, TimeSpan timeout)
        {
            var clock = Stopwatch.StartNew();
            while (AnyRunning(exe))
            {
                if (clock.Elapsed >= timeout) return false;
                await Task.Delay(500);
            }
            return true;
        }

        // Asks every instance to close, gives them half the timeout, then ends the ones left.
        public static async Task<bool> ForceCloseAsync(string exe, TimeSpan timeout)
        {
            foreach (var p in Running(exe))
                using (p) { try { p.CloseMainWindow(); } catch (InvalidOperationException) { } }
            if (await WaitForAppClosedAsync(exe, TimeSpan.FromTicks(timeout.Ticks / 2))) return true;
            foreach (var p in Running(exe))
                using (p) { try { p.Kill(); } catch (Exception) { /* it may have exited meanwhile */ } }
            return await WaitForAppClosedAsync(exe, TimeSpan.FromTicks(timeout.Ticks / 2));
        }

        // Runs the installer elevated and returns its exit code; a dismissed permission prompt is 1223.
        public static Task<int> InstallAsync(string path)
        {
            return Task.Run(() =>
            {
                Process p;
                try
                {
                    p = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
                }
                catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return 1223; }
                catch (Exception e) { throw new UpdateException("exec", e); }
                if (p == null) throw new UpdateException("exec");
                using (p) { p.WaitForExit(); return p.ExitCode; }
            });
        }

        // The installed file's version, "" when it cannot be read.
        public static string InstalledVersion(string exe)
        {
            try { return FileVersionInfo.GetVersionInfo(exe).FileVersion ?? ""; }
            catch (Exception) { return ""; }
        }

        public static void DiscardInstaller(string path)
        {
            try { File.Delete(path); } catch (Exception) { /* a leftover in the temp folder does no harm */ }
        }

        public static void Launch(string exe)
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) })?.Dispose();
        }

        public static void OpenSite()
        {
            Process.Start(new ProcessStartInfo(Server) { UseShellExecute = true })?.Dispose();
        }

        // One legal document in the language asked for: {"title":…,"text":…}.
        public static Task<Tuple<string, string>> LegalAsync(string doc, string lang)
        {
            return Task.Run(() =>
            {
                var page = Read<Dictionary<string, string>>(GetText(Server + "/legal/" + Uri.EscapeDataString(doc) + "?lang=" + Uri.EscapeDataString(lang ?? ""), CancellationToken.None));
                return Tuple.Create(page["title"], page["text"]);
            });
        }
    }
}
