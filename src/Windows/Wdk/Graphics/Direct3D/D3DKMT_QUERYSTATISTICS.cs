using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Wdk.Graphics.Direct3D;
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
internal struct D3DKMT_QUERYSTATISTICS
{
    internal D3DKMT_QUERYSTATISTICS_TYPE Type;
    internal LUID AdapterLuid;
    internal HANDLE hProcess;
    internal D3DKMT_QUERYSTATISTICS_RESULT QueryResult;
    internal _Anonymous_e__Union Anonymous;
    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QuerySegment;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT QueryProcessSegment;
        [FieldOffset(0)]
        internal D3DKMT_MEMORY_SEGMENT_GROUP QueryProcessSegmentGroup;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryNode;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE QueryProcessNode;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryVidPnSource;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE QueryProcessVidPnSource;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_PHYSICAL_ADAPTER QueryPhysAdapter;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryAdapter2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QuerySegment2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 QueryProcessAdapter2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 QueryProcessSegment2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_PROCESS_SEGMENT_GROUP2 QueryProcessSegmentGroup2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_USAGE QuerySegmentUsage;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_GROUP_USAGE QuerySegmentGroupUsage;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryNode2;
        [FieldOffset(0)]
        internal D3DKMT_QUERYSTATISTICS_QUERY_NODE2 QueryProcessNode2;
    }
}
