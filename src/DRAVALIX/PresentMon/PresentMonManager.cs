/*
 * Owns one PresentMonSession and opens or closes it through Start and Stop, each a no-op when
 * repeated. Dispose is the same as Stop, and a Start after Stop reopens the same session object.
 */
namespace DRAVALIX.PresentMon;

public sealed class PresentMonManager : IDisposable
{
    private readonly PresentMonSession _session;

    public bool IsRunning { get; private set; }

    internal PresentMonSession Session => _session;

    public FrameData CurrentFrame { get; } = new();

    public PresentMonManager()
    {
        _session = new PresentMonSession();
    }

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        _session.Open();
        IsRunning = true;
    }

    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        _session.Dispose();
        IsRunning = false;
    }

    public void Dispose()
    {
        Stop();
    }
}
