/*
 * Accepts clients on a named pipe, each on its own server instance and thread, and reads their
 * UTF-8 lines as requests. A listener thread loops: it creates an instance, waits for a client and
 * hands it to Serve. Serve first checks the client's executable, which must lie under the
 * service's folder or pass Trust. It then turns each line into a Job for Sensors.Handle. Stop and
 * each client's exit share the connection list under its lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CalreLio.Service
{
    // The named pipe: a server instance for each client, one JSON object a line both ways. Every
    // request goes to Sensors.Handle; a job it keeps open stays open on its connection until EndJob.
    internal sealed class PipeServer
    {
        private readonly string _name;
        /// <summary>
        /// Live connections, guarded by locking the list itself: Listen adds them, Serve's finally
        /// removes them and Stop closes a snapshot.
        /// </summary>
        private readonly List<Connection> _conns = new List<Connection>();
        /// <summary>
        /// Stop sets this on another thread, and the listener reads it on each loop.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// This is the instance blocked in WaitForConnection; Stop disposes it so the wait throws
        /// and the loop sees that _running is false.
        /// </summary>
        private NamedPipeServerStream _waiting;

        public PipeServer(string name) { _name = name; }

        public void Start()
        {
            // The flag is set before the thread starts, so Listen does not exit on its first
            // check.
            _running = true;
            new Thread(Listen) { IsBackground = true, Name = "pipe" }.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _waiting?.Dispose(); } catch (Exception) { }
            Connection[] conns;
            // A copy is closed so that the list is not held while each closing Serve removes
            // itself under the same lock.
            lock (_conns) conns = _conns.ToArray();
            foreach (var conn in conns) conn.Close();
        }

        private void Listen()
        {
            while (_running)
            {
                // Each client gets a fresh instance; MaxAllowedServerInstances lets a new one wait
                // while others are being served.
                var pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _waiting = pipe;
                try { pipe.WaitForConnection(); }
                catch (Exception e)
                {
                    pipe.Dispose();
                    // A failed wait while running is logged and retried after a second, so a
                    // lasting fault does not spin.
                    if (_running) { Log.Warn("pipe: " + e.Message); Thread.Sleep(1000); }
                    continue;
                }
                // A client that connects after Stop is dropped rather than served.
                if (!_running) { pipe.Dispose(); break; }
                var conn = new Connection(pipe);
                lock (_conns) _conns.Add(conn);
                new Thread(() => Serve(conn)) { IsBackground = true, Name = "pipe client" }.Start();
            }
        }

        private void Serve(Connection conn)
        {
            try
            {
                var image = ClientImage(conn.Pipe);
                // A refused client gets no reply; returning runs the finally, which closes its
                // pipe.
                if (!IsUnder(image, Paths.Dir) && !Trust.IsAllowedClient(image))
                {
                    Log.Warn("pipe: refused a client - " + image);
                    return;
                }
                var reader = new StreamReader(conn.Pipe, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var job = new Job { Line = line, Id = Json.Str(line, "id"), Conn = conn };
                    // The id is opened before Handle runs, so frames sent during the call pass
                    // Frame's check. When Handle returns false, the id is closed at once; when it
                    // returns true, the id stays open until EndJob.
                    conn.BeginJob(job.Id);
                    if (!Sensors.Handle(job)) conn.EndJob(job.Id);
                }
            }
            catch (Exception e) { Log.Warn("pipe client: " + e.Message); }
            finally
            {
                // This runs however the loop ends (refused, failed or closed by the client), so
                // every connection is unsubscribed, closed and removed from the list.
                Sensors.Unsubscribe(conn, null);
                conn.Close();
                lock (_conns) _conns.Remove(conn);
            }
        }

        private static bool IsUnder(string image, string dir)
        {
            try
            {
                // The separator is added to the trimmed folder so that a sibling sharing its
                // prefix fails: with C:\App, C:\App\x.exe matches but C:\AppData\x.exe does not.
                return Path.GetFullPath(image).StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // The client's executable. A Mono-run client's image is mono itself, and the .exe it runs
        // is the first argument that is not an option in its command line.
        private static string ClientImage(NamedPipeServerStream pipe)
        {
            var pid = ClientPid(pipe);
            var image = Process.GetProcessById(pid).MainModule.FileName;
            if (!Path.GetFileName(image).StartsWith("mono", StringComparison.Ordinal)) return image;
            // cmdline holds the arguments separated by NUL; after argv[0] and any options are
            // skipped, mono --debug client.exe yields client.exe.
            var exe = File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
            // A relative exe is resolved against the client's working directory, and Path.Combine
            // leaves an absolute one unchanged; with no such argument, mono's own image is
            // checked.
            return string.IsNullOrEmpty(exe) ? image : Path.Combine(ReadLink("/proc/" + pid + "/cwd"), exe);
        }

        // Windows names the client; under Mono the pipe is a Unix socket, whose peer SO_PEERCRED gives.
        private static int ClientPid(NamedPipeServerStream pipe)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // A failure throws, and Serve's catch logs it before closing the connection, so a
                // client without an id is not served.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var id)) throw new IOException("no client process id: " + Marshal.GetLastWin32Error());
                return (int)id;
            }
            var cred = new Ucred();
            var size = Marshal.SizeOf(typeof(Ucred));
            // The pipe handle is used as the socket descriptor; size is passed by reference
            // because getsockopt writes back the length it filled.
            if (getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), 1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, ref cred, ref size) != 0)
                throw new IOException("no client process id: " + Marshal.GetLastWin32Error());
            return cred.Pid;
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            // readlink returns the byte count and adds no terminating NUL, so only the first n
            // bytes are decoded.
            var n = readlink(path, buffer, buffer.Length);
            if (n < 0) throw new IOException("readlink " + path + ": " + Marshal.GetLastWin32Error());
            return Encoding.UTF8.GetString(buffer, 0, (int)n);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Ucred { public int Pid; public uint Uid; public uint Gid; }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int name, ref Ucred value, ref int length);

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);

        // One client. Replies are whole lines, written one at a time; a client that is gone
        // drops them.
        internal sealed class Connection
        {
            public readonly NamedPipeServerStream Pipe;
            private readonly StreamWriter _out;
            /// <summary>
            /// A null id is stored as an empty string, so all jobs without an id share one entry. A
            /// repeated id also shares its entry, so ending either job closes both.
            /// </summary>
            private readonly HashSet<string> _open = new HashSet<string>();

            public Connection(NamedPipeServerStream pipe)
            {
                Pipe = pipe;
                // No BOM, and a LF line end on every platform, so each reply is exactly one line
                // ending in \n.
                _out = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n" };
            }

            public void BeginJob(string id) { lock (_open) _open.Add(id ?? ""); }

            public void EndJob(string id) { lock (_open) _open.Remove(id ?? ""); }

            // Frames go only to a job that is still open.
            public void Frame(string id, string data)
            {
                bool open;
                lock (_open) open = _open.Contains(id ?? "");
                // data is inserted raw and must already be JSON: id a1 with data {"t":5} sends
                // {"id":"a1","frame":{"t":5}}.
                if (open) Send("{\"id\":" + Json.Quote(id) + ",\"frame\":" + data + "}");
            }

            public void Error(string id, string code, string detail)
            {
                // Unlike Frame, Error and Done send whether the job is open or not.
                Send("{\"id\":" + Json.Quote(id) + ",\"error\":" + Json.Quote(code) + ",\"detail\":" + Json.Quote(detail) + "}");
            }

            public void Done(string id, int code)
            {
                // Done("a1", 0) sends {"id":"a1","done":0}.
                Send("{\"id\":" + Json.Quote(id) + ",\"done\":" + code + "}");
            }

            public void Close()
            {
                // Both Stop and Serve's finally call this, so a second call must be harmless; any
                // exception is ignored.
                try { Pipe.Dispose(); } catch (Exception) { }
            }

            private void Send(string line)
            {
                // The lock keeps lines written by different threads from interleaving, and the
                // flush sends each line at once.
                lock (_out)
                {
                    try { _out.WriteLine(line); _out.Flush(); }
                    catch (Exception) { /* the client is gone; its reader ends the connection */ }
                }
            }
        }
    }
}
