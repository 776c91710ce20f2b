/*
 * Appends a line of local time to the millisecond, the level and the message to Paths.LogFile,
 * creating its folder first if it is missing; one lock keeps lines from several threads whole.
 */
using System;
using System.Globalization;
using System.IO;

namespace CalreLio.Service
{
    // Timestamped lines in the service's log file; a log that cannot be written is skipped.
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static void Info(string message) { Write("INFO", message); }

        public static void Warn(string message) { Write("WARN", message); }

        private static void Write(string level, string message)
        {
            lock (Gate)
            {
                // Any failure is swallowed, so a log call never throws into the code calling it.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile));
                    File.AppendAllText(Paths.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
