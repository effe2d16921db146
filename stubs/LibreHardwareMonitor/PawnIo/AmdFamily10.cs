// Stand-in for the PawnIO AMD Family 10h-16h module (see PawnIoModule.cs): misc control registers
// of node 0 are the "misc" space by offset, SMU registers the "smu" space by address, and
// MeasureTscMultiplier returns "tsc" register 0 (counter per tick) and 1 (COFVID status).

namespace LibreHardwareMonitor.PawnIo;

public sealed class AmdFamily10 : AmdMsrModule
{
    public uint ReadMiscCtl(uint nodeIndex, uint offset) => (uint)Read("misc", offset);

    public uint ReadSmu(uint address) => (uint)Read("smu", address);

    public void MeasureTscMultiplier(out long ctrPerTick, out long cofVid)
    {
        ctrPerTick = (long)Read("tsc", 0);
        cofVid = (long)Read("tsc", 1);
    }
}
