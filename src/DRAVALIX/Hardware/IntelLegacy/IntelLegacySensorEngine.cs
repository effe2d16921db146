using System.Diagnostics;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace DRAVALIX.Hardware.IntelLegacy;

/// <summary>
/// Samples Intel model-specific registers once a second in the background when
/// LibreHardwareMonitor leaves CPU readings missing.
/// </summary>
internal sealed class IntelLegacySensorEngine : IDisposable
{
    private const uint Ia32PerfStatus = 0x198;
    private const uint Ia32ThermStatus = 0x19C;
    private const uint MsrTemperatureTarget = 0x1A2;
    private const uint Ia32PackageThermStatus = 0x1B1;
    private const uint MsrRaplPowerUnit = 0x606;
    private const uint MsrPkgEnergyStatus = 0x611;

    /// <summary>
    /// Core clocks are the performance status ratio times this bus clock.
    /// </summary>
    private const double BusClockMHz = 100;

    private readonly int _processorCount;
    private readonly object _sync = new();
    private IntelMsr? _msr;
    private Timer? _timer;
    private IntelLegacySensorSnapshot? _latest;
    private uint? _lastEnergy;
    private long _lastEnergyTimestamp;

    public IntelLegacySensorEngine(int processorCount)
    {
        _processorCount = processorCount;
    }

    /// <summary>
    /// False when the PawnIO module can't be opened.
    /// </summary>
    public bool Start()
    {
        try
        {
            _msr = new IntelMsr();
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        _timer = new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        return true;
    }

    /// <summary>
    /// False until the first sample has been taken.
    /// </summary>
    public bool TryGetLatestSnapshot(out IntelLegacySensorSnapshot snapshot)
    {
        lock (_sync)
        {
            snapshot = _latest ?? new IntelLegacySensorSnapshot();
            return _latest is not null;
        }
    }

    private void Sample()
    {
        lock (_sync)
        {
            if (_msr is null)
            {
                return;
            }

            var msr = _msr;
            var snapshot = new IntelLegacySensorSnapshot();

            // Temperatures are read as distances below TjMax (bits 16..23 of the target register).
            double? tjMax = msr.ReadMsr(MsrTemperatureTarget, out ulong target) ? (target >> 16) & 0xFF : null;

            if (tjMax.HasValue && msr.ReadMsr(Ia32PackageThermStatus, out ulong packageStatus))
            {
                snapshot.PackageTemperatureC = tjMax - ((packageStatus >> 16) & 0x7F);
            }

            // Package power is the energy counted between two samples over the time between them;
            // the 32-bit counter wraps, so the difference is taken unchecked.
            if (msr.ReadMsr(MsrRaplPowerUnit, out ulong powerUnit) && msr.ReadMsr(MsrPkgEnergyStatus, out ulong energyStatus))
            {
                uint energy = (uint)energyStatus;
                long now = Stopwatch.GetTimestamp();

                if (_lastEnergy is uint lastEnergy)
                {
                    double seconds = Stopwatch.GetElapsedTime(_lastEnergyTimestamp, now).TotalSeconds;
                    double joulesPerCount = 1.0 / (1L << (int)((powerUnit >> 8) & 0x1F));
                    snapshot.PackagePowerW = unchecked(energy - lastEnergy) * joulesPerCount / seconds;
                }

                _lastEnergy = energy;
                _lastEnergyTimestamp = now;
            }

            for (int processor = 0; processor < _processorCount; processor++)
            {
                ThreadAffinityHelper.TryRunOnLogicalProcessor(processor, () =>
                {
                    // Bit 31 marks a valid digital readout.
                    if (tjMax.HasValue && msr.ReadMsr(Ia32ThermStatus, out ulong status) && (status & 0x80000000) != 0)
                    {
                        double temperature = tjMax.Value - ((status >> 16) & 0x7F);
                        snapshot.CoreMaxTemperatureC = Math.Max(snapshot.CoreMaxTemperatureC ?? temperature, temperature);
                    }

                    if (msr.ReadMsr(Ia32PerfStatus, out ulong perfStatus))
                    {
                        double clock = ((perfStatus >> 8) & 0xFF) * BusClockMHz;
                        snapshot.MaxCoreClockMHz = Math.Max(snapshot.MaxCoreClockMHz ?? clock, clock);
                    }
                });
            }

            _latest = snapshot;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;

        lock (_sync)
        {
            _msr?.Close();
            _msr = null;
        }
    }
}
