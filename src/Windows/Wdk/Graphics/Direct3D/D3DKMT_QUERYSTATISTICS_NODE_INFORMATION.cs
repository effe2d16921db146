using System.CodeDom.Compiler;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS_NODE_INFORMATION
{
    internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION GlobalInformation;
    internal D3DKMT_QUERYSTATISTICS_PROCESS_NODE_INFORMATION SystemInformation;
    internal D3DKMT_NODE_PERFDATA NodePerfData;
    internal __uint_3 Reserved;
}
