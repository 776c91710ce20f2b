// Stand-in for LibreHardwareMonitorLib: the types that CalreLio.Sensors uses, nothing more.
namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Parts go unchecked here, while LibreHardwareMonitor throws ArgumentException for a part
    /// holding a space or a slash; no parts give "/" here but an empty string there.
    /// </summary>
    public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, EmbeddedController, Storage }

    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control, Power }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        Identifier Identifier { get; }
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public interface IParameter { }

    // A sensor's path in the tree, e.g. "/cpu/0/load/1".
    public sealed class Identifier
    {
        private readonly string _path;

        public Identifier(params string[] parts) { _path = "/" + string.Join("/", parts); }

        public override string ToString() { return _path; }
    }
}
