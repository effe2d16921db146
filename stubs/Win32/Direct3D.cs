// Stand-in for the Windows SDK D3DKMT types and inline arrays that the generated structs in
// src/Windows reference but do not define; declarations only, nothing calls them.
namespace Windows.Wdk.Graphics.Direct3D;

/// <summary>
/// In this stub every enum has no members and every struct has no fields, unlike the Windows SDK
/// declarations, so their sizes and layouts differ from the real D3DKMT types.
/// </summary>
internal enum D3DKMT_QUERYSTATISTICS_TYPE { }
internal enum KMTQUERYADAPTERINFOTYPE { }
internal struct D3DKMT_QUERYSTATISTICS_RESULT { }
internal struct D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION_FLAGS { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_ADAPTER2 { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_NODE { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_NODE2 { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_PHYSICAL_ADAPTER { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_PROCESS_SEGMENT_GROUP2 { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT2 { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_GROUP_USAGE { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_SEGMENT_USAGE { }
internal struct D3DKMT_QUERYSTATISTICS_QUERY_VIDPNSOURCE { }
internal struct D3DKMT_QUERYSTATISTICS_SYSTEM_MEMORY { }
internal struct D3DKMT_QUERYSTATISTICS_VIDEO_MEMORY { }
internal struct D3DKMT_QUERYSTATSTICS_ALLOCATIONS { }
internal struct D3DKMT_QUERYSTATSTICS_LOCKS { }
internal struct D3DKMT_QUERYSTATSTICS_PAGING_FAULT { }
internal struct D3DKMT_QUERYSTATSTICS_PAGING_TRANSFER { }
internal struct D3DKMT_QUERYSTATSTICS_PREPRATION { }
internal struct D3DKMT_QUERYSTATSTICS_REFERENCE_DMA_BUFFER { }
internal struct D3DKMT_QUERYSTATSTICS_RENAMING { }
internal struct D3DKMT_QUERYSTATSTICS_SWIZZLING_RANGE { }
internal struct D3DKMT_QUERYSTATSTICS_TERMINATIONS { }
internal struct DXGK_NODEMETADATA { }
internal struct __D3DKMT_QUERYSTATISTICS_DMA_PACKET_TYPE_INFORMATION_4 { }
internal struct __D3DKMT_QUERYSTATISTICS_QUEUE_PACKET_TYPE_INFORMATION_8 { }
internal struct __char_32 { }
internal struct __uint_3 { }
internal struct __uint_16 { }
internal struct __ulong_5 { }
internal struct __ulong_7 { }
internal struct __ulong_8 { }
internal struct __ulong_9 { }
