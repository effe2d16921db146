using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION
{
    internal uint NbSegments;
    internal uint NodeCount;
    internal uint VidPnSourceCount;
    internal uint VSyncEnabled;
    internal uint TdrDetectedCount;
    internal long ZeroLengthDmaBuffers;
    internal ulong RestartedPeriod;
    internal D3DKMT_QUERYSTATSTICS_REFERENCE_DMA_BUFFER ReferenceDmaBuffer;
    internal D3DKMT_QUERYSTATSTICS_RENAMING Renaming;
    internal D3DKMT_QUERYSTATSTICS_PREPRATION Preparation;
    internal D3DKMT_QUERYSTATSTICS_PAGING_FAULT PagingFault;
    internal D3DKMT_QUERYSTATSTICS_PAGING_TRANSFER PagingTransfer;
    internal D3DKMT_QUERYSTATSTICS_SWIZZLING_RANGE SwizzlingRange;
    internal D3DKMT_QUERYSTATSTICS_LOCKS Locks;
    internal D3DKMT_QUERYSTATSTICS_ALLOCATIONS Allocations;
    internal D3DKMT_QUERYSTATSTICS_TERMINATIONS Terminations;
    internal D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION_FLAGS Flags;
    internal __ulong_7 Reserved;
}
