using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION
{
    internal long RunningTime;
    internal uint ContextSwitch;
    internal D3DKMT_QUERYSTATISTICS_PREEMPTION_INFORMATION PreemptionStatistics;
    internal D3DKMT_QUERYSTATISTICS_PACKET_INFORMATION PacketStatistics;
    internal __ulong_8 Reserved;
}
