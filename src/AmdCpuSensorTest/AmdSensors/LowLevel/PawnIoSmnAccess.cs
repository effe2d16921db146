using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// System Management Network reads through the PawnIO Family 17h module (Zen and later); without
/// the driver it is unavailable.
/// </summary>
public sealed class PawnIoSmnAccess : IDisposable
{
    private AmdFamily17? _module;

    public PawnIoSmnAccess(AmdCpuInfo cpuInfo)
    {
        try
        {
            _module = new AmdFamily17();
        }
        catch (Exception)
        {
            // No driver: the access stays unavailable.
        }
    }

    public bool IsAvailable => _module != null;

    public bool TryRead(uint address, out uint value)
    {
        value = 0;

        if (_module == null)
        {
            return false;
        }

        try
        {
            value = _module.ReadSmn(address);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _module?.Close();
        _module = null;
    }
}
