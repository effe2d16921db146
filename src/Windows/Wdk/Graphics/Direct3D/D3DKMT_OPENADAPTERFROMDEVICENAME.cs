using System.CodeDom.Compiler;
using Windows.Win32.Foundation;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_OPENADAPTERFROMDEVICENAME
{
    internal PCWSTR pDeviceName;
    internal uint hAdapter;
    internal LUID AdapterLuid;
}
