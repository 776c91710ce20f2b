using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace CalreLio.Service
{
    internal static class Trust
    {
        // Trusted directories, one absolute path per line in the trusted clients file; '#' starts
        // a comment. An executable whose file lives under one of these directories is allowed.
        //
        // The list is only honoured when the file is owned by SYSTEM or an administrator, so that
        // nobody else on the machine can widen it.
        //
        // Re-read whenever the file's write time or length changes.

        static readonly object Lock = new object();
        static List<string> _dirs = new List<string>();
        static DateTime _stamp = DateTime.MinValue;
        static long _len = -1;

        public static bool IsAllowedClient(string image)
        {
            if (string.IsNullOrEmpty(image)) return false;
            string full;
            try
            {
                // Resolving the full path collapses ".." segments before the prefix test against
                // the trusted directories.
                full = Path.GetFullPath(image);
                // Only executables are considered.
                if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch { return false; }

            foreach (string d in Dirs())
                if (full.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static List<string> Dirs()
        {
            // Each reload assigns a new list and never edits the old one, so callers can enumerate
            // the returned list after the lock is released.
            lock (Lock)
            {
                try
                {
                    string file = Paths.TrustedClientsFile;
                    if (!File.Exists(file))
                    {
                        // Clearing the stamp and length means a file that reappears is always
                        // read, whatever its timestamp.
                        if (_dirs.Count > 0) _dirs = new List<string>();
                        _stamp = DateTime.MinValue; _len = -1;
                        return _dirs;
                    }
                    var fi = new FileInfo(file);
                    // A file whose write time and length are unchanged is neither re-read nor
                    // re-checked for ownership.
                    if (fi.LastWriteTimeUtc == _stamp && fi.Length == _len) return _dirs;
                    _stamp = fi.LastWriteTimeUtc;
                    _len = fi.Length;
                    // The stamp is recorded before the ownership check, so a refused file is not
                    // re-read until it changes again.
                    _dirs = OwnedByAnAdministrator(file) ? Parse(File.ReadAllLines(file)) : Refuse(file);
                }
                catch (Exception ex)
                {
                    Log.Warn("trust list: " + ex.Message);
                    // On any failure nothing is trusted.
                    _dirs = new List<string>();
                }
                return _dirs;
            }
        }

        // Logged each time the file is re-read; trusts nothing.
        static List<string> Refuse(string path)
        {
            Log.Warn("trust list ignored - " + path + " is not owned by SYSTEM or an administrator");
            return new List<string>();
        }

        // True only when the file's owner is SYSTEM, the Administrators group or the
        // administrator account.
        static bool OwnedByAnAdministrator(string path)
        {
            try
            {
                var owner = File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner == null) return false;
                return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                    || owner.IsWellKnown(WellKnownSidType.AccountAdministratorSid);
            }
            catch (Exception ex) { Log.Warn("trust list owner: " + ex.Message); return false; }
        }

        static List<string> Parse(string[] lines)
        {
            var dirs = new List<string>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Everything after a '#' is dropped, so "C:\Tools # build" keeps "C:\Tools".
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                try
                {
                    // The trailing backslash makes the prefix test match whole directory names, so
                    // "C:\Tools\" accepts "C:\Tools\a.exe" but not "C:\ToolsX\a.exe".
                    string d = Path.GetFullPath(line).TrimEnd('\\') + "\\";
                    // Directories that do not exist are skipped rather than trusted ahead of time.
                    if (!Directory.Exists(d)) { Log.Warn("trust list: no such directory - " + d); continue; }
                    dirs.Add(d);
                    Log.Info("trust list: also answering executables under " + d);
                }
                catch (Exception ex) { Log.Warn("trust list: bad path '" + line + "' - " + ex.Message); }
            }
            return dirs;
        }
    }
}
