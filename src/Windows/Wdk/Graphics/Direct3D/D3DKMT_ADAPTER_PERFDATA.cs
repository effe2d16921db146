using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_ADAPTER_PERFDATA
{
    internal uint PhysicalAdapterIndex;
    internal ulong MemoryFrequency;
    internal ulong MaxMemoryFrequency;
    internal ulong MaxMemoryFrequencyOC;
    internal ulong MemoryBandwidth;
    internal ulong PCIEBandwidth;
    internal uint FanRPM;
    internal uint Power;
    internal uint Temperature;
    internal byte PowerStateOverride;
}
