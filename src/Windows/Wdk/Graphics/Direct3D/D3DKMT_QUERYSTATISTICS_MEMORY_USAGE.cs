using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_MEMORY_USAGE
{
    internal ulong AllocatedBytes;
    internal ulong FreeBytes;
    internal ulong ZeroBytes;
    internal ulong ModifiedBytes;
    internal ulong StandbyBytes;
}
