// Stand-in for the PawnIO AMD Family 0Fh module: the thermtrip register of core N (package 0
// only) is address N of the "thermtrip" space (see PawnIoModule.cs).

namespace LibreHardwareMonitor.PawnIo;

public sealed class AmdFamily0F : AmdMsrModule
{
    public ulong GetThermtrip(uint cpuIndex, uint coreIndex) => Read("thermtrip", coreIndex);
}
