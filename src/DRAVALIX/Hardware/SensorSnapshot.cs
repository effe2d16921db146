/*
 * Holds one set of readings as settable nullable properties grouped as CPU, GPU, memory, cooling
 * and motherboard values, four of the groups led by a name string. Readers write into it directly,
 * StorageSensors.Read for example setting StorageTemperature, and a property nobody writes keeps
 * its null.
 */
namespace DRAVALIX.Hardware;

/// <summary>
/// One reading of every hardware value; null means no sensor reported it.
/// </summary>
public sealed class SensorSnapshot
{
    public string? CpuName { get; set; }
    public float? CpuLoad { get; set; }
    public float? CpuTemperature { get; set; }
    public float? CpuCoreMaxTemperature { get; set; }
    public float? CpuPower { get; set; }
    public float? CpuClock { get; set; }
    public float? CpuPCoreClock { get; set; }
    public float? CpuECoreClock { get; set; }
    public float? CpuCacheClock { get; set; }
    public float? CpuBusClock { get; set; }
    public float? CpuVoltage { get; set; }
    public float? CpuPCoreVoltage { get; set; }
    public float? CpuECoreVoltage { get; set; }
    public float? CpuCurrent { get; set; }

    public string? GpuName { get; set; }
    public float? GpuLoad { get; set; }
    public float? GpuTemperature { get; set; }
    public float? GpuMemoryTemperature { get; set; }
    public float? GpuHotspot { get; set; }
    public float? GpuClock { get; set; }
    public float? GpuMemoryClock { get; set; }
    public float? GpuPower { get; set; }
    public float? GpuVoltage { get; set; }
    public float? GpuFanRpm { get; set; }
    public float? GpuFanPercent { get; set; }

    public string? MemoryName { get; set; }
    public float? RamUsed { get; set; }
    public float? RamAvailable { get; set; }
    public float? RamTotal { get; set; }
    public float? RamLoad { get; set; }
    /// <summary>
    /// Video memory figures sit in the memory group, not with the GPU values.
    /// </summary>
    public float? VramUsed { get; set; }
    public float? VramTotal { get; set; }

    public float? CpuFanRpm { get; set; }
    public float? CpuFanPercent { get; set; }
    public float? PumpRpm { get; set; }
    public float? PumpPercent { get; set; }
    /// <summary>
    /// Case fans have only a speed, with no percent value like the CPU fan and pump have.
    /// </summary>
    public float? CaseFanRpm { get; set; }

    public string? MotherboardName { get; set; }
    public float? VrmTemperature { get; set; }
    public float? PchTemperature { get; set; }
    public float? CpuSocketTemperature { get; set; }
    public float? M2Temperature { get; set; }
    public float? StorageTemperature { get; set; }
}
