using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_ADAPTER_INFORMATION
{
    internal uint NbSegments;
    internal uint NodeCount;
    internal uint VidPnSourceCount;
    internal uint VirtualMemoryUsage;
    internal D3DKMT_QUERYSTATISTICS_DMA_BUFFER DmaBuffer;
    internal D3DKMT_QUERYSTATISTICS_COMMITMENT_DATA CommitmentData;
    internal D3DKMT_QUERYSTATISTICS_POLICY _Policy;
    internal D3DKMT_QUERYSTATISTICS_PROCESS_INTERFERENCE_COUNTERS ProcessInterferenceCounters;
    internal D3DKMT_CLIENTHINT ClientHint;
}
