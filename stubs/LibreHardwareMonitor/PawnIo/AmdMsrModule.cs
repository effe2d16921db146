// Stand-in: the MSR read that the PawnIO AMD modules share; it serves the "msr" space of the
// register file (see PawnIoModule.cs).

namespace LibreHardwareMonitor.PawnIo;

public abstract class AmdMsrModule : PawnIoModule
{
    public bool ReadMsr(uint index, ref uint eax, ref uint edx)
    {
        if (!TryRead("msr", index, out ulong value))
        {
            return false;
        }

        eax = (uint)value;
        edx = (uint)(value >> 32);
        return true;
    }
}
