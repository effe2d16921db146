/*
 * Holds one pass of AMD CPU sensor readings as nullable scalar properties and per-core lists,
 * which IAmdSensorProvider.Update implementations fill in, together with a map recording which
 * source produced each value. The class computes and checks nothing. It is a plain container whose
 * lists and map start empty and are changed in place, so providers add to them rather than replace
 * them.
 */
namespace AmdCpuSensorTest.AmdSensors;

/// <summary>
/// One pass of AMD CPU readings; null means no provider had a value. Temperatures are in °C,
/// power in W, clocks in MHz, voltages in V, currents in A.
/// </summary>
public sealed class AmdCpuSensorSnapshot
{
    public string? CpuName { get; set; }

    public float? PackageTemperatureC { get; set; }
    public float? TctlTemperatureC { get; set; }
    public float? TdieTemperatureC { get; set; }
    public float? CcdAverageTemperatureC { get; set; }
    public float? CcdMaxTemperatureC { get; set; }
    public float? ThermalLimitC { get; set; }
    public float? ThermalLimitPercent { get; set; }

    public float? PackagePowerW { get; set; }
    public float? CorePowerW { get; set; }
    public float? SocPowerW { get; set; }
    public float? PptPowerW { get; set; }
    public float? PptLimitW { get; set; }
    public float? PptPercent { get; set; }

    public float? TdcCurrentA { get; set; }
    public float? TdcLimitA { get; set; }
    public float? TdcPercent { get; set; }
    public float? EdcCurrentA { get; set; }
    public float? EdcLimitA { get; set; }
    public float? EdcPercent { get; set; }

    public float? CpuTelemetryPowerW { get; set; }
    public float? SocTelemetryPowerW { get; set; }
    public float? CpuTelemetryVoltageV { get; set; }
    public float? SocTelemetryVoltageV { get; set; }
    public float? CpuTelemetryCurrentA { get; set; }
    public float? SocTelemetryCurrentA { get; set; }

    public float? CoreVoltageV { get; set; }
    public float? CoreVidV { get; set; }
    public float? SocVoltageV { get; set; }
    public float? NorthbridgeVoltageV { get; set; }

    public float? BusClockMHz { get; set; }
    public float? FclkMHz { get; set; }
    public float? MemoryClockMHz { get; set; }
    public float? PeakClockMHz { get; set; }
    public float? AverageCoreClockMHz { get; set; }
    public float? EffectiveClockMHz { get; set; }
    public float? AverageEffectiveClockMHz { get; set; }

    public float? TotalLoadPercent { get; set; }

    /// <summary>
    /// The per-core lists are get-only, so they are never swapped for new ones. A null element
    /// marks a core with no reading while leaving later cores at their index, which keeps the lists
    /// aligned by core.
    /// </summary>
    public List<float?> CoreTemperaturesC { get; } = new();
    public List<float?> CoreClocksMHz { get; } = new();
    public List<float?> CoreEffectiveClocksMHz { get; } = new();
    public List<float?> CorePowersW { get; } = new();
    public List<float?> CoreVidsV { get; } = new();
    public List<float?> CcdTemperaturesC { get; } = new();

    /// <summary>
    /// Where each value came from, keyed by property name.
    /// </summary>
    public Dictionary<string, string> Sources { get; } = new();

    /// <summary>
    /// Assigns through the indexer, so setting the same field twice replaces the earlier source
    /// instead of throwing, and the last writer wins. Any string is accepted as the key.
    /// </summary>
    public void SetSource(string field, string source)
    {
        Sources[field] = source;
    }
}
