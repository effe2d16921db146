/*
 * Immutable snapshot of frame timing metrics, set only through initializers, with Timestamp
 * defaulting to the UTC time of construction.
 */
namespace DRAVALIX.PresentMon;

public sealed class FrameData
{
    public double Fps { get; init; }
    public double FrameTime { get; init; }

    public double CpuBusy { get; init; }
    public double GpuBusy { get; init; }
    public double GpuTime { get; init; }

    public double DisplayLatency { get; init; }
    public double GpuLatency { get; init; }

    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
