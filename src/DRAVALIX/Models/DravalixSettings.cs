/*
 * Holds the user's settings as a mutable object graph: startup and tray behaviour, language,
 * statistics collection, overlay layout, one OverlayItemSettings per fixed overlay metric, and a
 * keyed map for any other sensor. Every nested settings object is created up front, so a fresh
 * instance has no null members.
 */
namespace DRAVALIX.Models;

public sealed class DravalixSettings
{
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool MinimizeToTray { get; set; }
    public string Language { get; set; } = "pl";

    public CloseBehavior CloseBehavior { get; set; } =
        CloseBehavior.ExitApplication;

    public bool IsStatisticsEnabled { get; set; } = true;
    public int FpsCountDelaySeconds { get; set; } = 60;

    public OverlaySettings Overlay { get; set; } = new();

    public OverlayItemSettings Fps { get; set; } = new();
    public OverlayItemSettings FrameTime { get; set; } = new();

    public OverlayItemSettings CpuTemperature { get; set; } = new();
    public OverlayItemSettings CpuLoad { get; set; } = new();
    public OverlayItemSettings CpuClock { get; set; } = new();
    public OverlayItemSettings CpuPower { get; set; } = new();

    public OverlayItemSettings GpuTemperature { get; set; } = new();
    public OverlayItemSettings GpuHotspot { get; set; } = new();
    public OverlayItemSettings GpuMemoryTemperature { get; set; } = new();
    public OverlayItemSettings GpuLoad { get; set; } = new();
    public OverlayItemSettings GpuClock { get; set; } = new();
    public OverlayItemSettings VramClock { get; set; } = new();
    public OverlayItemSettings GpuPower { get; set; } = new();

    public OverlayItemSettings RamUsage { get; set; } = new();
    public OverlayItemSettings RamTotal { get; set; } = new();

    public OverlayItemSettings VramUsage { get; set; } = new();
    public OverlayItemSettings VramTotal { get; set; } = new();

    /// <summary>
    /// A freshly constructed map compares keys with OrdinalIgnoreCase, so "GpuLoad" and "gpuload"
    /// reach the same entry.
    /// </summary>
    public Dictionary<string, OverlayItemSettings> SensorSettings { get; set; } =
    new(StringComparer.OrdinalIgnoreCase);
}
