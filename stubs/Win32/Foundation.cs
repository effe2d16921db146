// Stand-in for the Windows SDK interop types (CsWin32 Windows.Win32.Foundation) that the generated
// structs in src/Windows reference; declarations only, nothing calls them.
namespace Windows.Win32.Foundation;

internal struct LUID { }
internal struct HANDLE { }
internal struct PCWSTR { }
