/*
 * Holds what SmuTableLayout.Parse reads from one PM table. When IsValid is false, too few bytes
 * were read and every value is null. When it is true, Parse sets every value, except that a
 * percentage stays null when its limit isn't above zero, and the three clocks stay null when no
 * core clock is above zero.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Values parsed from one PM table; null where the table has no such value.
/// </summary>
public sealed class SmuMetrics
{
    public bool IsValid { get; set; }

    public float? PptCurrentW { get; set; }
    public float? PptLimitW { get; set; }
    public float? PptPercent { get; set; }
    public float? TdcCurrentA { get; set; }
    public float? TdcLimitA { get; set; }
    public float? TdcPercent { get; set; }
    public float? EdcCurrentA { get; set; }
    public float? EdcLimitA { get; set; }
    public float? EdcPercent { get; set; }

    public float? CpuPowerW { get; set; }
    public float? SocPowerW { get; set; }
    public float? CpuVoltageV { get; set; }
    public float? SocVoltageV { get; set; }
    public float? CpuCurrentA { get; set; }
    public float? SocCurrentA { get; set; }

    public float? ThermalLimitC { get; set; }
    public float? ThermalLimitPercent { get; set; }

    public float? PeakClockMHz { get; set; }
    public float? AverageCoreClockMHz { get; set; }
    public float? AverageEffectiveClockMHz { get; set; }
}
