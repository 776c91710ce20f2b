/*
 * Fixed names and locations: the pipe name, the executable's own folder with sensors.exe beside
 * it, and the machine-wide application data folder that holds the trusted-client list and the log.
 */
using System;
using System.IO;

namespace CalreLio.Service
{
    internal static class Paths
    {
        public const string PipeName = "CalreLio.Service";

        // The folder of the service's own executable.
        public static readonly string Dir = Path.GetDirectoryName(typeof(Paths).Assembly.Location);

        private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalreLio");

        public static string TrustedClientsFile { get { return Path.Combine(Data, "trusted-clients.txt"); } }

        public static string LogFile { get { return Path.Combine(Data, "service.log"); } }

        public static string SensorsExeResolved() { return Path.Combine(Dir, "sensors.exe"); }
    }
}
