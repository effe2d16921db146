/*
 * Accumulates FPS statistics for one game session as samples arrive, keeping running totals so
 * each AddSample updates the average, minimum, maximum and average 1% low in constant time. Until
 * Finish stamps the end, Duration keeps growing against the current UTC clock.
 */
namespace DRAVALIX.Models;

public sealed class GameSessionStatistics
{
    private double _fpsTotal;
    private double _onePercentLowTotal;
    private int _onePercentLowSampleCount;

    public string GameName { get; set; } = string.Empty;
    public uint ProcessId { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }

    public TimeSpan Duration =>
        (EndedAt ?? DateTime.UtcNow) - StartedAt;

    public int FpsSampleCount { get; set; }

    public double? AverageFps { get; set; }
    public double? MinimumFps { get; set; }
    public double? MaximumFps { get; set; }

    public double? AverageOnePercentLow { get; set; }

    public void AddSample(
        double fps,
        double? onePercentLow
    )
    {
        // An invalid fps drops the whole sample, including its 1% low; e.g. samples 60 and 90 give
        // average 75, minimum 60 and maximum 90.
        if (fps <= 0.0 ||
            double.IsNaN(fps) ||
            double.IsInfinity(fps))
        {
            return;
        }

        FpsSampleCount++;

        _fpsTotal += fps;

        AverageFps =
            _fpsTotal / FpsSampleCount;

        MinimumFps =
            MinimumFps is null
                ? fps
                : Math.Min(MinimumFps.Value, fps);

        MaximumFps =
            MaximumFps is null
                ? fps
                : Math.Max(MaximumFps.Value, fps);

        // The 1% low keeps its own count, so its average covers only samples that carried a valid
        // value.
        if (onePercentLow.HasValue &&
            onePercentLow.Value > 0.0 &&
            !double.IsNaN(onePercentLow.Value) &&
            !double.IsInfinity(onePercentLow.Value))
        {
            _onePercentLowSampleCount++;
            _onePercentLowTotal += onePercentLow.Value;

            AverageOnePercentLow =
                _onePercentLowTotal /
                _onePercentLowSampleCount;
        }
    }

    public void Finish()
    {
        // ??= keeps the first end time when Finish is called again.
        EndedAt ??= DateTime.UtcNow;
    }
}
