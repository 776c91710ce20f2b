namespace CalreLio.Updater
{
    // What the app starts the updater with:
    //   --lang en --version 1.2.3 --pid 4242 --exe <path> [--demo] [--demo-fail <kind>]
    public sealed class Options
    {
        public string Lang = "he";
        public string CurrentVersion = "";
        public int AppPid;
        public string AppExe = "";
        public bool Demo;
        public string DemoFail = "";

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                // A value-taking option at the end of the line has no value and is skipped.
                string Value() { return i + 1 < args.Length ? args[++i] : ""; }
                switch (args[i])
                {
                    case "--lang": o.Lang = Value(); break;
                    case "--version": o.CurrentVersion = Value(); break;
                    case "--pid": int.TryParse(Value(), out o.AppPid); break;
                    case "--exe": o.AppExe = Value(); break;
                    case "--demo": o.Demo = true; break;
                    case "--demo-fail": o.DemoFail = Value(); break;
                }
            }
            return o;
        }
    }
}
