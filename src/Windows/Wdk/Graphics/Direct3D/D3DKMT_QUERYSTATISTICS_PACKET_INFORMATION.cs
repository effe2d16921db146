using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PACKET_INFORMATION
{
    internal __D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION_8 QueuePacket;
    internal __D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION_4 DmaPacket;
}
