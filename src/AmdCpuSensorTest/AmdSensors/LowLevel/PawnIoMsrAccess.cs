using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// MSR reads on the current logical processor through the PawnIO module for the processor's
/// family; without the driver it is unavailable.
/// </summary>
public sealed class PawnIoMsrAccess : IDisposable
{
    private AmdMsrModule? _module;

    public PawnIoMsrAccess(AmdCpuInfo cpuInfo)
    {
        try
        {
            _module = cpuInfo.Family switch
            {
                0x0F => new AmdFamily0F(),
                < 0x17 => new AmdFamily10(),
                _ => new AmdFamily17()
            };
        }
        catch (Exception)
        {
            // No driver: the access stays unavailable.
        }
    }

    public bool IsAvailable => _module != null;

    public bool TryRead(uint index, out ulong value)
    {
        uint eax = 0;
        uint edx = 0;
        bool ok = _module != null && _module.ReadMsr(index, ref eax, ref edx);
        value = ((ulong)edx << 32) | eax;
        return ok;
    }

    public void Dispose()
    {
        _module?.Close();
        _module = null;
    }
}
