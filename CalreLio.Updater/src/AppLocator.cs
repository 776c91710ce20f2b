using System;
using System.IO;
using Microsoft.Win32;

namespace CalreLio.Updater
{
    public static class AppLocator
    {
        // Where the app is installed now: CalreLio.exe in the install location of its uninstall
        // entry (the machine's or the user's, either registry view); "" when it is not found.
        public static string FindExe()
        {
            // Machine before user and 64-bit before 32-bit; the first entry whose CalreLio.exe
            // exists wins.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // continue still disposes root through its using.
                        if (uninstall == null) continue;
                        foreach (var name in uninstall.GetSubKeyNames())
                        {
                            using (var entry = uninstall.OpenSubKey(name))
                            {
                                // A case-insensitive prefix, so any display name beginning with
                                // CalreLio counts.
                                if (!(entry?.GetValue("DisplayName") is string display) || !display.StartsWith("CalreLio", StringComparison.OrdinalIgnoreCase)) continue;
                                if (!(entry.GetValue("InstallLocation") is string dir) || dir.Trim().Length == 0) continue;
                                // Installers sometimes store the location quoted or padded, so
                                // both are stripped before combining.
                                var exe = Path.Combine(dir.Trim().Trim('"'), "CalreLio.exe");
                                // An entry whose folder no longer holds the exe is skipped.
                                if (File.Exists(exe)) return exe;
                            }
                        }
                    }
                }
                catch (Exception) { /* an unreadable hive or view is passed over */ }
            }
            return "";
        }
    }
}
