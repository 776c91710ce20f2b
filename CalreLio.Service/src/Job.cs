namespace CalreLio.Service
{
    // One request from a pipe client: its JSON line, its id and the connection it came on.
    internal sealed class Job
    {
        public string Line;
        public string Id;
        public PipeServer.Connection Conn;
    }
}
