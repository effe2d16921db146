/*
 * Forwards MSR reads to PawnIoMsrAccess and adds a form that splits the 64-bit result.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public sealed class MsrReader
{
    private readonly PawnIoMsrAccess _access;

    public MsrReader(PawnIoMsrAccess access)
    {
        _access = access;
    }

    public bool IsAvailable => _access.IsAvailable;

    public bool TryRead(uint index, out ulong value)
    {
        return _access.TryRead(index, out value);
    }

    public bool TryRead(uint index, out uint eax, out uint edx)
    {
        bool ok = _access.TryRead(index, out ulong value);
        // The low 32 bits go to eax and the high 32 bits to edx; both are set even when ok is
        // false.
        eax = (uint)value;
        edx = (uint)(value >> 32);
        return ok;
    }
}
