using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

public sealed class HardwareMonitorService : IDisposable
{
    private readonly Computer _computer;
    private readonly FenrovioCpuDetection _fenrovioCpuDetection = new();
    private readonly FullHardwareUpdateVisitor _fullHardwareUpdateVisitor = new();
    private bool _started;

    public HardwareMonitorService()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsMotherboardEnabled = true,
            IsMemoryEnabled = true,
            IsGpuEnabled = true,
            // Enable storage monitoring so we can surface SMART temperatures
            IsStorageEnabled = true,
            // Include controllers (some SMART/NVMe temperature sensors are exposed via controllers)
            IsControllerEnabled = true,
            IsNetworkEnabled = true,
            IsPowerMonitorEnabled = true,
        };
    }

    /// <summary>
    /// Calling this again has no effect, so the computer is opened only once.
    /// </summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        // LibreHardwareMonitorLib probes for drivers using paths relative to the
        // current working directory.  When launched via UAC the cwd may differ
        // from the app folder, so we pin it to the app's base directory.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

        _computer.Open();
        _started = true;
    }

    /// <summary>
    /// Throws if Start has not run, because the computer is not open yet.
    /// </summary>
    public SensorSnapshot Read()
    {
        if (!_started)
        {
            throw new InvalidOperationException("Hardware monitor has not been started.");
        }

        // Every hardware node, including sub-hardware, must be updated before reading, because the
        // sensor readers only see values from the last update.
        _computer.Accept(_fullHardwareUpdateVisitor);

        var snapshot = new SensorSnapshot();

        // Each item goes to every reader, and each reader ignores hardware types it does not
        // handle. All readers share one snapshot, so later items overwrite earlier ones.
        foreach (IHardware hardware in _computer.Hardware)
        {
            foreach (IHardware item in EnumerateHardwareRecursive(hardware))
            {
                GpuSensors.Read(item, snapshot);
                CpuSensors.Read(item, snapshot);
                MemorySensors.Read(item, snapshot);
                MotherboardSensors.Read(item, snapshot);
                StorageSensors.Read(item, snapshot);
            }
        }

        // Applied after all readers, so its results can adjust values already written to the
        // snapshot.
        _fenrovioCpuDetection.Apply(_computer.Hardware, snapshot);

        return snapshot;
    }

    /// <summary>
    /// Does nothing unless Start ran, so Close is never called on a computer that was never opened.
    /// </summary>
    public void Dispose()
    {
        if (!_started)
        {
            return;
        }

        _fenrovioCpuDetection.Dispose();
        _computer.Close();
        _started = false;
    }

    /// <summary>
    /// Only VisitComputer and VisitHardware do work. Traverse dispatches to each top-level hardware
    /// node; VisitHardware updates it and then its sub-hardware.
    /// </summary>
    private sealed class FullHardwareUpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware)
            {
                VisitHardware(sub);
            }
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }

    private static IEnumerable<IHardware> EnumerateHardwareRecursive(IHardware hardware)
    {
        yield return hardware;
        foreach (var sub in hardware.SubHardware)
        {
            foreach (var item in EnumerateHardwareRecursive(sub))
            {
                yield return item;
            }
        }
    }
}
