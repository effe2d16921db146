// Stand-in for the PawnIO AMD Family 17h and later module: SMN registers are the "smn" space by
// address (see PawnIoModule.cs).

namespace LibreHardwareMonitor.PawnIo;

public sealed class AmdFamily17 : AmdMsrModule
{
    public uint ReadSmn(uint address) => (uint)Read("smn", address);
}
