using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_INFORMATION
{
    internal ulong BytesCommitted;
    internal ulong MaximumWorkingSet;
    internal ulong MinimumWorkingSet;
    internal uint NbReferencedAllocationEvictedInPeriod;
    internal uint Padding;
    internal D3DKMT_QUERYSTATISTICS_VIDEO_MEMORY VideoMemory;
    internal D3DKMT_QUERYSTATISTICS_PROCESS_SEGMENT_POLICY _Policy;
    internal __ulong_8 Reserved;
}
