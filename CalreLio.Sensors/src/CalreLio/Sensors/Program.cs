/*
 * Polls the LibreHardwareMonitor hardware tree and writes each reading pass to stdout as one line
 * of JSON. Main parses the flags and opens a Computer. Each pass then calls
 * UpdateVisitor.BeginPass, runs the visitor over the tree so hardware refreshes its sensors, and
 * serializes the result through Snapshot and Collect. The Json helpers build all the text by hand.
 * In watch mode, a background stdin reader and the poll loop share the `stop` flag, which ends the
 * process once stdin reaches EOF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LibreHardwareMonitor.Hardware;

namespace CalreLio.Sensors
{
    internal static class Program
    {
        // One poll over the board's sensor tree and one JSON document on stdout:
        //   { "ok": true, "admin": true, "driver": true, "sensors": [ { "id","name","kind","hw","hwType","parent","value","min","max" }, ... ] }
        //   { "ok": false, "error": "..." }
        // `--watch [ms]` stays resident and prints one document per poll; the default is a single pass.
        private static int Main(string[] args)
        {
            // UTF-8 without a BOM, flushed explicitly after each document.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = false });

            // Defaults are a single pass with a 2000 ms interval, and memory sensors are off;
            // unknown arguments are ignored.
            var watch = false;
            var intervalMs = 2000;
            var memory = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--watch":
                        watch = true;
                        // The next argument is consumed only if it parses as an integer, so
                        // `--watch --memory` keeps 2000 ms and `--memory` is still handled on the
                        // next iteration.
                        if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
                        {
                            // Clamped to 500–60000 ms: `--watch 100` gives 500 and `--watch 90000`
                            // gives 60000.
                            intervalMs = Math.Max(500, Math.Min(60000, ms));
                            i++;
                        }
                        break;
                    case "--memory":
                        memory = true;
                        break;
                    case "--once":
                        // Flags apply in order, so a later `--once` cancels an earlier `--watch`
                        // but leaves any parsed interval in place.
                        watch = false;
                        break;
                }
            }

            var computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = false,
                IsControllerEnabled = true,
                IsBatteryEnabled = true,
                IsPsuEnabled = true,
                IsMemoryEnabled = memory,
            };

            try
            {
                // If Open fails, the only output is an error document and the exit code is 2,
                // which a caller can tell apart from the normal 0.
                computer.Open();
            }
            catch (Exception exc)
            {
                Console.WriteLine("{\"ok\":false,\"error\":" + Json.Str(exc.Message) + "}");
                Console.Out.Flush();
                return 2;
            }

            var visitor = new UpdateVisitor();
            var stop = false;
            if (watch)
            {
                // Stop on stdin EOF (the host dying); everything else is the poll loop.
                var stdin = new System.Threading.Thread(() =>
                {
                    // ReadLine returns null at EOF; a read exception is treated the same way, so
                    // either one sets `stop`.
                    try { while (Console.In.ReadLine() != null) { } } catch { }
                    stop = true;
                }) { IsBackground = true };
                stdin.Start();
            }

            try
            {
                do
                {
                    // Must run before Accept, because it decides which throttled hardware types
                    // this pass refreshes.
                    visitor.BeginPass();
                    computer.Accept(visitor);
                    // Snapshot reads whatever values the hardware currently holds, so throttled
                    // hardware reports its last refreshed readings.
                    Console.WriteLine(Snapshot(computer));
                    Console.Out.Flush();

                    if (!watch)
                    {
                        break;
                    }

                    // Sleep in slices so a stdin EOF ends the loop promptly.
                    for (var waited = 0; waited < intervalMs && !stop; waited += 100)
                    {
                        System.Threading.Thread.Sleep(Math.Min(100, intervalMs - waited));
                    }
                }
                while (!stop);
            }
            finally
            {
                // Errors during Close are swallowed, so a normal run still exits with 0.
                try { computer.Close(); } catch { }
            }

            return 0;
        }

        // Sensor kinds included in the document; everything else is omitted to keep it small.
        private static readonly HashSet<SensorType> Wanted = new HashSet<SensorType>
        {
            SensorType.Temperature,
            SensorType.Fan,
            SensorType.Control,
            SensorType.Voltage,
            SensorType.Load,
            SensorType.Power,
            SensorType.Clock,
        };

        /// <summary>
        /// The admin and driver flags are recomputed for every document, not cached at startup.
        /// </summary>
        private static string Snapshot(Computer computer)
        {
            var sensors = new List<string>();
            foreach (var hw in computer.Hardware)
            {
                Collect(hw, sensors, string.Empty);
            }

            var sb = new StringBuilder("{\"ok\":true,\"admin\":");
            sb.Append(Json.Bool(IsElevated()));
            sb.Append(",\"driver\":").Append(Json.Bool(HasKernelDriver()));
            sb.Append(",\"sensors\":[").Append(string.Join(",", sensors)).Append("]}");
            return sb.ToString();
        }

        // Hardware is walked recursively: sub-hardware carries sensors that never appear in the root's own list.
        private static void Collect(IHardware hw, List<string> rows, string parent)
        {
            ISensor[] own;
            try
            {
                // If reading the sensor list throws, this hardware and all of its sub-hardware are
                // left out of the document.
                own = hw.Sensors;
            }
            catch
            {
                return;
            }

            foreach (var sensor in own)
            {
                if (!Wanted.Contains(sensor.SensorType))
                {
                    continue;
                }

                // Each row is a complete JSON object string, and Snapshot joins the rows with
                // commas.
                rows.Add(
                    "{\"id\":" + Json.Str(sensor.Identifier.ToString()) +
                    ",\"name\":" + Json.Str(sensor.Name) +
                    ",\"kind\":" + Json.Str(sensor.SensorType.ToString()) +
                    ",\"hw\":" + Json.Str(hw.Name) +
                    ",\"hwType\":" + Json.Str(hw.HardwareType.ToString()) +
                    ",\"parent\":" + Json.Str(parent) +
                    ",\"value\":" + Json.Num(sensor.Value) +
                    ",\"min\":" + Json.Num(sensor.Min) +
                    ",\"max\":" + Json.Num(sensor.Max) +
                    "}");
            }

            IHardware[] sub;
            try
            {
                sub = hw.SubHardware;
            }
            catch
            {
                return;
            }

            foreach (var child in sub)
            {
                // `parent` is the name of the immediate parent hardware; top-level hardware gets
                // an empty string from Snapshot.
                Collect(child, rows, hw.Name);
            }
        }

        /// <summary>
        /// Returns false whenever the identity or role check throws.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    return new System.Security.Principal.WindowsPrincipal(identity)
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// First looks for a device service named PawnIO. If the device list cannot be enumerated,
        /// it falls back to checking for the library file under Program Files. A successful
        /// enumeration with no match returns false without checking the file.
        /// </summary>
        private static bool HasKernelDriver()
        {
            try
            {
                foreach (var device in System.ServiceProcess.ServiceController.GetDevices())
                {
                    if (string.Equals(device.ServiceName, "PawnIO", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
            }

            try
            {
                return System.IO.File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO", "PawnIOLib.dll"));
            }
            catch
            {
                return false;
            }
        }
    }

    // Rate limits ride on the visitor: in resident mode one visitor, entered once per poll,
    // keeps one storage/board clock across the whole process lifetime.
    internal sealed class UpdateVisitor : IVisitor
    {
        // Storage and motherboard sensors are updated less often than the poll interval.
        private static readonly TimeSpan StorageInterval = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan BoardInterval = TimeSpan.FromSeconds(6);

        /// <summary>
        /// MinValue makes both intervals due on the very first pass.
        /// </summary>
        private DateTime _lastStorage = DateTime.MinValue;
        private DateTime _lastBoard = DateTime.MinValue;
        private bool _storageDue = true;
        private bool _boardDue = true;

        public void BeginPass()
        {
            var now = DateTime.UtcNow;
            // With 2 s polls, passes at 0, 2, 4 and 6 s refresh board hardware only at 0 and 6 s.
            // Each timestamp is reset only when that interval is due.
            _storageDue = now - _lastStorage >= StorageInterval;
            if (_storageDue)
            {
                _lastStorage = now;
            }

            _boardDue = now - _lastBoard >= BoardInterval;
            if (_boardDue)
            {
                _lastBoard = now;
            }
        }

        public void VisitComputer(IComputer computer)
        {
            // Traverse hands each top-level hardware item to VisitHardware through its Accept.
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            // Returning here also skips that hardware's sub-hardware, because the recursion
            // happens below.
            if (!IsDue(hardware.HardwareType))
            {
                return;
            }

            // Sub-hardware is still visited even when the parent's Update throws.
            try { hardware.Update(); } catch { /* one faulting chip must not poison the whole poll */ }

            foreach (var sub in hardware.SubHardware)
            {
                sub.Accept(this);
            }
        }

        private bool IsDue(HardwareType type)
        {
            switch (type)
            {
                case HardwareType.Storage:
                    return _storageDue;
                case HardwareType.Motherboard:
                // SuperIO and embedded-controller chips share the motherboard clock rather than
                // having their own.
                case HardwareType.SuperIO:
                case HardwareType.EmbeddedController:
                    return _boardDue;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Nothing is done per sensor or parameter; readings change only through Update on the
        /// owning hardware.
        /// </summary>
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    internal static class Json
    {
        // Strings from the board (names, identifiers) are escaped for JSON.
        public static string Str(string value)
        {
            var sb = new StringBuilder("\"");
            // A null value is written as an empty JSON string.
            foreach (var ch in value ?? string.Empty)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20)
                        {
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(ch);
                        }

                        break;
                }
            }

            return sb.Append('"').ToString();
        }

        // A reading is always a number or null; booleans go through Bool().
        public static string Num(float? value)
        {
            // NaN and infinities are not valid JSON numbers, so they are written as null, just
            // like a missing reading.
            if (value == null || float.IsNaN(value.Value) || float.IsInfinity(value.Value))
            {
                return "null";
            }

            // Up to two decimals with a '.' separator whatever the culture: 45.678 gives "45.68"
            // and 40 gives "40".
            return value.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Bool(bool value) { return value ? "true" : "false"; }
    }
}
