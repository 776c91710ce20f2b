using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace CalreLio.Updater
{
    // Reads the command line into Options and shows the wizard.
    public partial class App : Application
    {
        private static readonly object LogGate = new object();

        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreLio", "updater.log");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log("started: " + string.Join(" ", e.Args));
            new MainWindow(Options.Parse(e.Args)).Show();
        }

        // Timestamped lines in the updater's log file; a log that cannot be written is skipped.
        public static void Log(string line)
        {
            lock (LogGate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
