// Stand-in for LibreHardwareMonitorLib's Computer: opens the hardware that this machine's /proc and
// /sys describe (the processor, the memory, the board's hwmon chips).
using System.Collections.Generic;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public sealed class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }

        // No reader of this stand-in serves these kinds; the flags are kept for the callers.
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }

        public IList<IHardware> Hardware { get { return _hardware.AsReadOnly(); } }

        // Throws when /proc/stat cannot be read.
        public void Open()
        {
            if (IsCpuEnabled) _hardware.Add(new Cpu());
            if (IsMemoryEnabled) _hardware.Add(new Memory());
            if (IsMotherboardEnabled && Directory.Exists(Motherboard.HwmonRoot)) _hardware.Add(new Motherboard());
        }

        public void Close() { _hardware.Clear(); }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in _hardware.ToArray()) hardware.Accept(visitor);
        }
    }
}
