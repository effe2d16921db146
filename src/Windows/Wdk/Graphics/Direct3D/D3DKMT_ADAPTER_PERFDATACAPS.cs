using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_ADAPTER_PERFDATACAPS
{
    internal uint PhysicalAdapterIndex;
    internal ulong MaxMemoryBandwidth;
    internal ulong MaxPCIEBandwidth;
    internal uint MaxFanRPM;
    internal uint TemperatureMax;
    internal uint TemperatureWarning;
}
