// Stand-in for LibreHardwareMonitorLib: a hardware node and its sensors, whose values are read from
// Linux /proc and /sys files (under LHM_STANDIN_ROOT) on every Update.

namespace LibreHardwareMonitor.Hardware;

internal sealed class StandInHardware(string name, HardwareType hardwareType) : IHardware
{
    private readonly List<StandInSensor> _sensors = new();
    private readonly List<IHardware> _subHardware = new();

    public string Name { get; } = name;

    public HardwareType HardwareType { get; } = hardwareType;

    public ISensor[] Sensors => [.. _sensors];

    public IHardware[] SubHardware => [.. _subHardware];

    /// <summary>
    /// Runs before the sensors read, for state they share (e.g. CPU load from /proc/stat).
    /// </summary>
    public Action? BeforeUpdate { get; set; }

    public void Add(string sensorName, SensorType sensorType, Func<float?> read) =>
        _sensors.Add(new StandInSensor(sensorName, sensorType, read));

    public void AddSubHardware(IHardware hardware) => _subHardware.Add(hardware);

    public void Update()
    {
        BeforeUpdate?.Invoke();
        foreach (var sensor in _sensors)
        {
            sensor.Value = sensor.Read();
        }
    }
}

internal sealed class StandInSensor(string name, SensorType sensorType, Func<float?> read) : ISensor
{
    public string Name { get; } = name;

    public SensorType SensorType { get; } = sensorType;

    public float? Value { get; set; }

    public Func<float?> Read { get; } = read;
}
