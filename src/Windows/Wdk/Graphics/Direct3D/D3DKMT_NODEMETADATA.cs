using System.CodeDom.Compiler;
using System.Runtime.InteropServices;

namespace Windows.Wdk.Graphics.Direct3D;
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_NODEMETADATA
{
    internal uint NodeOrdinalAndAdapterIndex;
    internal DXGK_NODEMETADATA NodeData;
}
