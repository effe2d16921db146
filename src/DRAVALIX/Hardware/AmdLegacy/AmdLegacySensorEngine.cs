using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace DRAVALIX.Hardware.AmdLegacy;

/// <summary>
/// Reads an AMD processor through the AmdCpuSensorTest providers when LibreHardwareMonitor leaves
/// readings missing.
/// </summary>
internal sealed class AmdLegacySensorEngine : IDisposable
{
    private readonly List<IAmdSensorProvider> _providers = new();
    private AmdCpuInfo? _cpuInfo;

    /// <summary>
    /// False unless the processor is AMD and at least one provider is available.
    /// </summary>
    public bool Start()
    {
        _cpuInfo = AmdCpuInfo.Detect();

        if (!_cpuInfo.IsAmd)
        {
            return false;
        }

        // Providers fill the snapshot with ??=, so the first one to read a value keeps it: the
        // register providers first, then the SMU table, LibreHardwareMonitor last.
        var ryzenSmuProvider = new RyzenSmuProvider();
        _providers.AddRange(new IAmdSensorProvider[]
        {
            new ZenAmdSensorProvider(),
            new Family15hPowerProvider(),
            new LegacyK10SensorProvider(),
            new LegacyK8SensorProvider(),
            ryzenSmuProvider,
            new LibreAmdSensorProvider()
        });

        foreach (var provider in _providers)
        {
            provider.Initialize(_cpuInfo);
        }

        ryzenSmuProvider.AttachSmuAccess(new RyzenAdjSmuAccess());

        return _providers.Any(provider => provider.IsAvailable);
    }

    public bool TryGetSnapshot(out AmdCpuSensorSnapshot snapshot)
    {
        snapshot = new AmdCpuSensorSnapshot { CpuName = _cpuInfo?.Name };

        if (_cpuInfo is null)
        {
            return false;
        }

        foreach (var provider in _providers.Where(provider => provider.IsAvailable))
        {
            provider.Update(snapshot);
        }

        return true;
    }

    public void Dispose()
    {
        foreach (var provider in _providers)
        {
            provider.Dispose();
        }

        _providers.Clear();
    }
}
