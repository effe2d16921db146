/*
 * One Intel register sample; a value stays null when its registers couldn't be read.
 */
namespace DRAVALIX.Hardware.IntelLegacy;

public sealed class IntelLegacySensorSnapshot
{
    public double? PackageTemperatureC { get; set; }
    public double? CoreMaxTemperatureC { get; set; }
    public double? PackagePowerW { get; set; }
    public double? MaxCoreClockMHz { get; set; }
}
