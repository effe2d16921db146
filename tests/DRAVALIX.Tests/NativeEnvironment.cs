using System.Runtime.InteropServices;

namespace DRAVALIX.Tests;

/// <summary>
/// The native stand-ins read the C environment, which Environment.SetEnvironmentVariable leaves
/// alone on Unix.
/// </summary>
internal static class NativeEnvironment
{
    /// <summary>
    /// Null unsets the variable.
    /// </summary>
    public static void Set(string name, string? value) => _ = value is null ? unsetenv(name) : setenv(name, value, 1);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
