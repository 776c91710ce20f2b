/*
 * Runs as a Windows service: OnStart creates and starts a pipe server on Paths.PipeName, and
 * OnStop stops it and then calls Sensors.StopAll, logging both transitions.
 */
using System.ServiceProcess;

namespace CalreLio.Service
{
    // The Windows service: the pipe server runs from start to stop.
    internal sealed class Program : ServiceBase
    {
        private PipeServer _server;

        public Program() { ServiceName = "CalreLio"; }

        private static void Main() { Run(new Program()); }

        protected override void OnStart(string[] args)
        {
            _server = new PipeServer(Paths.PipeName);
            _server.Start();
            Log.Info("service started");
        }

        protected override void OnStop()
        {
            // The null check covers OnStop running when OnStart never assigned the server.
            _server?.Stop();
            Sensors.StopAll();
            Log.Info("service stopped");
        }
    }
}
