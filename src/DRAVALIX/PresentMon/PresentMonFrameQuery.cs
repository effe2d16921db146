/*
 * Polls PresentMon for a process's average application FPS and its 1st-percentile FPS through a
 * dynamic query over a one-second window. Register must run before PollFps: the registration call
 * receives the element array, and PollFps then sizes and reads each result row from the elements'
 * DataOffset and DataSize, which this class never assigns itself. Each poll reads up to 16
 * swap-chain rows and keeps the highest valid value of each metric separately. Dispose frees the
 * native query and lets Register run again.
 */
using System.Linq;

namespace DRAVALIX.PresentMon;

internal sealed class PresentMonFrameQuery : IDisposable
{
    // Overlay layer can have multiple swapchains/present flows.
    // Polling only the first one can return a NaN/zero value while the app is visible.
    private const uint MaximumSwapChains = 16;
    /// <summary>
    /// Positions in _elements; they must stay in step with the order of the array below.
    /// </summary>
    private const int PresentedFpsIndex = 0;
    private const int OnePercentLowIndex = 1;

    private readonly PresentMonSession _session;

    private readonly PresentMonNative.PM_QUERY_ELEMENT[] _elements =
    [
        // Normal FPS.
        new()
        {
            Metric = PresentMonNative.PM_METRIC.PM_METRIC_APPLICATION_FPS,
            Stat = PresentMonNative.PM_STAT.PM_STAT_AVG,
            DeviceId = 0,
            ArrayIndex = 0
        },

        // 1% Low FPS.
        new()
        {
            Metric = PresentMonNative.PM_METRIC.PM_METRIC_APPLICATION_FPS,
            Stat = PresentMonNative.PM_STAT.PM_STAT_PERCENTILE_01,
            DeviceId = 0,
            ArrayIndex = 0
        }
    ];

    private PresentMonNative.PM_DYNAMIC_QUERY_HANDLE _query;
    private bool _registered;

    public PresentMonFrameQuery(PresentMonSession session)
    {
        _session = session;
    }

    public void Register()
    {
        // A second Register is a no-op, so one native query exists per instance.
        if (_registered)
        {
            return;
        }

        const double windowSizeMs = 1000.0;
        const double queryMaximumTimestamp = 1000.0;

        var result = PresentMonNative.pmRegisterDynamicQuery(
            _session.Handle,
            out _query,
            _elements,
            (ulong)_elements.Length,
            windowSizeMs,
            queryMaximumTimestamp
        );

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon query registration error: {result}"
            );
        }

        // Set only after a successful native call, so a failed registration leaves the object
        // unregistered and retryable.
        _registered = true;
    }

    public (double? fps, double? onePercentLow) PollFps(uint processId)
    {
        if (!_registered)
        {
            throw new InvalidOperationException(
                "PresentMon query is not registered."
            );
        }

        // A row spans to the end of the furthest element; e.g. elements at offsets 0 and 8 with
        // size 8 give 16 bytes, and a 256-byte buffer for 16 swap chains.
        var rowSize = _elements
            .Max(element => element.DataOffset + element.DataSize);

        if (rowSize == 0 || rowSize > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"Invalid PresentMon row size: {rowSize}"
            );
        }

        // checked turns an oversized buffer length into an OverflowException instead of a wrapped
        // value.
        var buffer = new byte[checked((int)(rowSize * MaximumSwapChains))];
        // In: the buffer's capacity in rows; out: how many rows the native call filled.
        var numSwapChains = MaximumSwapChains;

        var result = PresentMonNative.pmPollDynamicQuery(
            _query,
            processId,
            buffer,
            ref numSwapChains
        );

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon FPS polling error: {result}"
            );
        }

        if (numSwapChains == 0)
        {
            return (null, null);
        }

        double? bestFps = null;
        double? bestOnePercentLow = null;

        for (uint swapChainIndex = 0;
             swapChainIndex < numSwapChains;
             swapChainIndex++)
        {
            var rowOffset = checked((int)(swapChainIndex * rowSize));

            var fps = ReadDouble(
                buffer,
                rowOffset,
                _elements[PresentedFpsIndex]
            );

            var onePercentLow = ReadDouble(
                buffer,
                rowOffset,
                _elements[OnePercentLowIndex]
            );

            if (IsValidFps(onePercentLow))
            {
                // FPS and 1% low are chosen independently, so the two results may come from
                // different swap chains.
                if (bestOnePercentLow is null || onePercentLow > bestOnePercentLow.Value)
                {
                    bestOnePercentLow = onePercentLow;
                }
            }

            if (IsValidFps(fps))
            {
                if (bestFps is null || fps > bestFps.Value)
                {
                    bestFps = fps;
                }
            }
        }

        return (bestFps, bestOnePercentLow);
    }

    private static double ReadDouble(
        byte[] buffer,
        int rowOffset,
        PresentMonNative.PM_QUERY_ELEMENT element
    )
    {
        // A slot too small for a double yields 0.0, which IsValidFps then rejects.
        if (element.DataSize < sizeof(double))
        {
            return 0.0;
        }

        var elementOffset = checked((int)element.DataOffset);

        return BitConverter.ToDouble(
            buffer,
            rowOffset + elementOffset
        );
    }

    private static bool IsValidFps(double fps)
    {
        return fps > 0.0 &&
               !double.IsNaN(fps) &&
               !double.IsInfinity(fps);
    }

    public void Dispose()
    {
        if (!_registered)
        {
            return;
        }

        PresentMonNative.pmFreeDynamicQuery(_query);
        _query = default;
        _registered = false;
    }
}
