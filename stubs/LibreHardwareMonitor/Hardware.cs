// Stand-in for LibreHardwareMonitorLib's hardware and sensors, read from /proc and /sys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class Sensor : ISensor
    {
        public Sensor(Identifier identifier, string name, SensorType sensorType)
        {
            Identifier = identifier;
            Name = name;
            SensorType = sensorType;
        }

        public Identifier Identifier { get; }
        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        // Min and Max are kept across updates.
        public void Set(float value)
        {
            Value = value;
            Min = Min == null ? value : Math.Min(Min.Value, value);
            Max = Max == null ? value : Math.Max(Max.Value, value);
        }
    }

    internal abstract class Hardware : IHardware
    {
        protected readonly List<Sensor> Own = new List<Sensor>();

        protected Hardware(string name, HardwareType hardwareType)
        {
            Name = name;
            HardwareType = hardwareType;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get { return Own.ToArray(); } }
        public virtual IHardware[] SubHardware { get { return new IHardware[0]; } }
        public abstract void Update();
        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }

        protected static float Number(string text)
        {
            return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    // Load from the change in /proc/stat between two updates (the first against the reading taken
    // when it is opened), clock from /proc/cpuinfo.
    internal sealed class Cpu : Hardware
    {
        private readonly Sensor[] _loads;   // [0] is the total, [i] core i - 1
        private readonly Sensor[] _clocks;
        private long[][] _last;

        public Cpu() : base(ModelName(), HardwareType.Cpu)
        {
            _last = ReadStat();
            _loads = new Sensor[_last.Length];
            _clocks = new Sensor[_last.Length - 1];
            _loads[0] = new Sensor(new Identifier("cpu", "0", "load", "0"), "CPU Total", SensorType.Load);
            Own.Add(_loads[0]);
            for (var i = 1; i < _last.Length; i++)
            {
                _loads[i] = new Sensor(new Identifier("cpu", "0", "load", i.ToString(CultureInfo.InvariantCulture)), "CPU Core #" + i, SensorType.Load);
                _clocks[i - 1] = new Sensor(new Identifier("cpu", "0", "clock", i.ToString(CultureInfo.InvariantCulture)), "CPU Core #" + i, SensorType.Clock);
                Own.Add(_loads[i]);
                Own.Add(_clocks[i - 1]);
            }
        }

        public override void Update()
        {
            var now = ReadStat();
            for (var i = 0; i < _loads.Length && i < now.Length; i++)
            {
                // [0] is all the time, [1] the idle time, in jiffies; no tick in between, no reading.
                long total = now[i][0] - _last[i][0], idle = now[i][1] - _last[i][1];
                if (total > 0) _loads[i].Set(100f * (total - idle) / total);
            }
            _last = now;

            var core = -1;
            foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
            {
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var key = line.Substring(0, colon).Trim();
                if (key == "processor") core = int.Parse(line.Substring(colon + 1).Trim(), CultureInfo.InvariantCulture);
                else if (key == "cpu MHz" && core >= 0 && core < _clocks.Length) _clocks[core].Set(Number(line.Substring(colon + 1)));
            }
        }

        // One row for all cores, then one for each core: { all the time, the idle time }.
        private static long[][] ReadStat()
        {
            var rows = new List<long[]>();
            foreach (var line in File.ReadAllLines("/proc/stat"))
            {
                if (!line.StartsWith("cpu", StringComparison.Ordinal)) continue;
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // user nice system idle iowait irq softirq steal; guest time is inside user.
                rows.Add(new[] { f.Take(8).Sum(), f[3] + (f.Length > 4 ? f[4] : 0) });
            }
            if (rows.Count == 0) throw new IOException("/proc/stat holds no cpu lines");
            return rows.ToArray();
        }

        private static string ModelName()
        {
            try
            {
                var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal));
                if (line != null) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (IOException) { }
            return "CPU";
        }
    }

    // Load from /proc/meminfo: the share of MemTotal that is not MemAvailable.
    internal sealed class Memory : Hardware
    {
        public Memory() : base("Generic Memory", HardwareType.Memory)
        {
            // Only the load sensor exists here, whereas LibreHardwareMonitor's memory hardware
            // also has Data sensors for the memory used and the memory available.
            Own.Add(new Sensor(new Identifier("ram", "load", "0"), "Memory", SensorType.Load));
        }

        public override void Update()
        {
            var info = new Dictionary<string, float>();
            foreach (var line in File.ReadAllLines("/proc/meminfo"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) info[line.Substring(0, colon)] = Number(line.Substring(colon + 1).Replace("kB", ""));
            }
            if (info.TryGetValue("MemTotal", out var total) && total > 0 && info.TryGetValue("MemAvailable", out var available))
                Own[0].Set(100f * (total - available) / total);
        }
    }

    // The board: its sub-hardware are the hwmon chips under /sys/class/hwmon.
    internal sealed class Motherboard : Hardware
    {
        public const string HwmonRoot = "/sys/class/hwmon";
        private readonly IHardware[] _chips;

        public Motherboard() : base(BoardName(), HardwareType.Motherboard)
        {
            _chips = Directory.GetDirectories(HwmonRoot).OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => (IHardware)new Chip(d)).ToArray();
        }

        public override IHardware[] SubHardware { get { return _chips; } }

        public override void Update() { }

        private static string BoardName()
        {
            try { return File.ReadAllText("/sys/class/dmi/id/board_name").Trim(); }
            catch (Exception) { return "Motherboard"; }
        }
    }

    // One hwmon chip: temperatures in m°C, fans in RPM, voltages in mV and power in µW.
    internal sealed class Chip : Hardware
    {
        private static readonly Dictionary<string, Tuple<SensorType, string, float>> Kinds = new Dictionary<string, Tuple<SensorType, string, float>>
        {
            ["temp"] = Tuple.Create(SensorType.Temperature, "temperature", 1000f),
            ["fan"] = Tuple.Create(SensorType.Fan, "fan", 1f),
            ["in"] = Tuple.Create(SensorType.Voltage, "voltage", 1000f),
            ["power"] = Tuple.Create(SensorType.Power, "power", 1000000f),
        };

        private readonly List<Tuple<Sensor, string, float>> _inputs = new List<Tuple<Sensor, string, float>>();

        public Chip(string dir) : base(ReadOr(Path.Combine(dir, "name"), Path.GetFileName(dir)), HardwareType.SuperIO)
        {
            foreach (var file in Directory.GetFiles(dir, "*_input").OrderBy(f => f, StringComparer.Ordinal))
            {
                var input = Path.GetFileName(file);
                var stem = input.Substring(0, input.Length - "_input".Length);
                var prefix = new string(stem.TakeWhile(char.IsLetter).ToArray());
                if (!Kinds.TryGetValue(prefix, out var kind)) continue;
                var sensor = new Sensor(new Identifier("lpc", Name.ToLowerInvariant(), kind.Item2, stem.Substring(prefix.Length)),
                    ReadOr(Path.Combine(dir, stem + "_label"), stem), kind.Item1);
                Own.Add(sensor);
                _inputs.Add(Tuple.Create(sensor, file, kind.Item3));
            }
        }

        public override void Update()
        {
            foreach (var input in _inputs)
            {
                try { input.Item1.Set(Number(File.ReadAllText(input.Item2)) / input.Item3); }
                catch (Exception) { /* a chip may refuse one input; the others still read */ }
            }
        }

        private static string ReadOr(string file, string fallback)
        {
            try { return File.ReadAllText(file).Trim(); }
            catch (Exception) { return fallback; }
        }
    }
}
