// Stand-in for the PawnIO Intel MSR module: serves the "msr" space of the register file (see
// PawnIoModule.cs).

namespace LibreHardwareMonitor.PawnIo;

public sealed class IntelMsr : PawnIoModule
{
    public bool ReadMsr(uint index, out ulong value) => TryRead("msr", index, out value);
}
