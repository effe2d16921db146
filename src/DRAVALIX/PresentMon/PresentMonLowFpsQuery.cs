/*
 * Collects per-frame PM_METRIC_BETWEEN_APP_START values for a process through a PresentMon frame
 * query and turns lists of them into FPS figures, treating each value as a frame time in
 * milliseconds. Register obtains the native query and the per-frame blob size that
 * ConsumeFrameTimes uses to lay out its buffer. The two static calculators need no registration
 * and work on any list. ConsumeFrameTimes fetches at most 1024 frames per call and drops unusable
 * values before returning.
 */
using System.Linq;

namespace DRAVALIX.PresentMon;

internal sealed class PresentMonLowFpsQuery : IDisposable
{
    private const uint MaximumFrames = 1024;

    private readonly PresentMonSession _session;

    private readonly PresentMonNative.PM_QUERY_ELEMENT[] _elements =
    [
        new()
        {
            Metric = PresentMonNative.PM_METRIC.PM_METRIC_BETWEEN_APP_START,
            Stat = PresentMonNative.PM_STAT.PM_STAT_NONE,
            DeviceId = 0,
            ArrayIndex = 0
        }
    ];

    private PresentMonNative.PM_FRAME_QUERY_HANDLE _query;
    /// <summary>
    /// Bytes per frame record, set by registration; zero until then and again after Dispose.
    /// </summary>
    private uint _blobSize;
    private bool _registered;

    public PresentMonLowFpsQuery(PresentMonSession session)
    {
        _session = session;
    }

    public void Register()
    {
        if (_registered)
        {
            return;
        }

        var result = PresentMonNative.pmRegisterFrameQuery(
            _session.Handle,
            out _query,
            _elements,
            (ulong)_elements.Length,
            out _blobSize
        );

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon RegisterFrameQuery error: {result}, " +
                $"DataOffset: {_elements[0].DataOffset}, " +
                $"DataSize: {_elements[0].DataSize}, " +
                $"BlobSize: {_blobSize}"
            );
        }

        _registered = true;
    }

    public IReadOnlyList<double> ConsumeFrameTimes(uint processId)
    {
        if (!_registered)
        {
            throw new InvalidOperationException(
                "PresentMon frame query is not registered."
            );
        }

        // E.g. a 16-byte blob gives 16 × 1024 = 16384 bytes; checked raises OverflowException
        // instead of wrapping.
        var buffer = new byte[checked((int)(_blobSize * MaximumFrames))];
        var frameCount = MaximumFrames;

        var result = PresentMonNative.pmConsumeFrames(
            _query,
            processId,
            buffer,
            ref frameCount
        );

        // Status 7 comes back as an empty list, unlike every other non-zero status, which throws.
        if (result == 7)
        {
            return [];
        }

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon frame consuming error: {result}"
            );
        }

        if (frameCount == 0)
        {
            return [];
        }

        var frameTimes = new List<double>(checked((int)frameCount));

        var element = _elements[0];

        for (uint frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            // Frame i starts at i × _blobSize, and the value sits at the element's DataOffset
            // within it.
            var frameOffset = checked((int)(frameIndex * _blobSize));

            var elementOffset = checked((int)element.DataOffset);

            var frameTime = BitConverter.ToDouble(
                buffer,
                frameOffset + elementOffset
            );

            if (frameTime > 0.0 &&
                !double.IsNaN(frameTime) &&
                !double.IsInfinity(frameTime))
            {
                frameTimes.Add(frameTime);
            }
        }

        return frameTimes;
    }

    public static double? CalculateOnePercentLow(
        IReadOnlyCollection<double> frameTimes
    )
    {
        // Fewer than 100 frames, before or after filtering, give no 1% low.
        if (frameTimes.Count < 100)
        {
            return null;
        }

        var validFrameTimes = frameTimes
                                      .Where(frameTime =>
                                          frameTime > 0.0 &&
                                          !double.IsNaN(frameTime) &&
                                          !double.IsInfinity(frameTime)
                                      )
                                      .OrderBy(frameTime => frameTime)
                                      .ToArray();

        if (validFrameTimes.Length < 100)
        {
            return null;
        }

        // Nearest-rank 99th percentile of ascending frame times: with 200 frames, ceil(198) − 1 =
        // 197 picks the third-longest frame, and a 25 ms value there reports 40 FPS.
        var index = (int)Math.Ceiling(validFrameTimes.Length * 0.99) - 1;
        index = Math.Clamp(index, 0, validFrameTimes.Length - 1);

        var percentile99FrameTime = validFrameTimes[index];

        if (percentile99FrameTime <= 0.0)
        {
            return null;
        }

        return 1000.0 / percentile99FrameTime;
    }

    public static double? CalculateAverageFps(
        IReadOnlyCollection<double> frameTimes
    )
    {
        if (frameTimes.Count == 0)
        {
            return null;
        }

        var totalFrameTimeMilliseconds = 0.0;
        var sampleCount = 0;

        foreach (var frameTime in frameTimes)
        {
            if (frameTime <= 0.0 ||
                double.IsNaN(frameTime) ||
                double.IsInfinity(frameTime))
            {
                continue;
            }

            totalFrameTimeMilliseconds += frameTime;
            sampleCount++;
        }

        if (sampleCount == 0 || totalFrameTimeMilliseconds <= 0.0)
        {
            return null;
        }

        // Total frames over total time, not a mean of per-frame FPS: frames of 10, 20 and 30 ms
        // give 3 × 1000 / 60 = 50 FPS, not 61.1.
        return sampleCount * 1000.0 / totalFrameTimeMilliseconds;
    }

    public void Dispose()
    {
        if (!_registered)
        {
            return;
        }

        PresentMonNative.pmFreeFrameQuery(_query);
        _query = default;
        _blobSize = 0;
        // Clearing the flag lets Register create a fresh query later.
        _registered = false;
    }
}
