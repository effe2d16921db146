// Stand-in for the PawnIO NVIDIA GPU module: the hotspot temperature in °C is register 0 of the
// "nvidia" space of the register file (see PawnIoModule.cs).

namespace LibreHardwareMonitor.PawnIo;

public sealed class NvidiaGpu : PawnIoModule
{
    public double ReadHotSpotTemperature() => Read("nvidia", 0);
}
