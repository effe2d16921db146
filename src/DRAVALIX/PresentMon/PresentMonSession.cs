/*
 * Wraps a native PresentMon session handle: Open acquires it, StartTracking and StopTracking add
 * or remove a process by ID, and Dispose closes it. StartTracking throws unless the session is
 * open, while StopTracking does nothing on a closed session. Open can be called again after
 * Dispose.
 */
namespace DRAVALIX.PresentMon;

public sealed class PresentMonSession : IDisposable
{
    private PresentMonNative.PM_SESSION_HANDLE _session;

    public bool IsOpen { get; private set; }

    /// <summary>
    /// Holds the default value before the first Open, and Dispose does not clear it.
    /// </summary>
    internal PresentMonNative.PM_SESSION_HANDLE Handle => _session;

    public void Open()
    {
        if (IsOpen)
        {
            return;
        }

        var result = PresentMonNative.pmOpenSession(out _session);

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon OpenSession error: {result}"
            );
        }

        // Marked open only on a zero status, so a failed Open can be retried.
        IsOpen = true;
    }

    public void StartTracking(uint processId)
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException(
                "Session not opened."
            );
        }

        var result =
            PresentMonNative.pmStartTrackingProcess(
                _session,
                processId
            );

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"PresentMon StartTracking error: {result}"
            );
        }
    }

    public void StopTracking(uint processId)
    {
        if (!IsOpen)
        {
            return;
        }

        var result =
            PresentMonNative.pmStopTrackingProcess(
                _session,
                processId
            );

        // 0 = success
        // 6 = not tracking
        if (result != 0 &&
            result != 6)
        {
            throw new InvalidOperationException(
                $"PresentMon stop tracking error: {result}"
            );
        }
    }

    public void Dispose()
    {
        if (!IsOpen)
        {
            return;
        }

        PresentMonNative.pmCloseSession(_session);

        IsOpen = false;
    }
}
