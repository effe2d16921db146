// Stand-in for LibreHardwareMonitorLib (not served by the package registry): the types the project
// uses; Computer reads Linux /proc and /sys under LHM_STANDIN_ROOT (default "/").

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Fan,
    Control,
    Data,
    SmallData
}

public interface IComputer
{
    /// <summary>
    /// Calls VisitHardware on every top-level hardware node; sub-hardware is left to the visitor.
    /// </summary>
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    string Name { get; }

    HardwareType HardwareType { get; }

    ISensor[] Sensors { get; }

    IHardware[] SubHardware { get; }

    void Update();
}

public interface ISensor
{
    string Name { get; }

    SensorType SensorType { get; }

    /// <summary>
    /// The reading of the last Update; null before it or when the source can't be read.
    /// </summary>
    float? Value { get; }
}

public interface IParameter
{
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);

    void VisitHardware(IHardware hardware);

    void VisitSensor(ISensor sensor);

    void VisitParameter(IParameter parameter);
}
