using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public static class ThreadAffinityHelper
{
    // A Linux cpu_set_t holds 1024 processors.
    private const int LinuxMaskWords = 16;

    /// <summary>
    /// Runs the action with the calling thread pinned to one logical processor and restores the
    /// previous affinity afterwards. Returns false, without running the action, when the thread
    /// can't be pinned there (Windows processor groups beyond the first 64 processors included).
    /// </summary>
    public static bool TryRunOnLogicalProcessor(int logicalProcessor, Action action)
    {
        if (logicalProcessor < 0)
        {
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            return logicalProcessor < 64 && RunOnWindows(logicalProcessor, action);
        }

        return OperatingSystem.IsLinux() &&
               logicalProcessor < LinuxMaskWords * 64 &&
               RunOnLinux(logicalProcessor, action);
    }

    private static bool RunOnWindows(int logicalProcessor, Action action)
    {
        IntPtr thread = GetCurrentThread();
        UIntPtr previous = SetThreadAffinityMask(thread, (UIntPtr)(1UL << logicalProcessor));

        if (previous == UIntPtr.Zero)
        {
            return false;
        }

        try
        {
            action();
        }
        finally
        {
            SetThreadAffinityMask(thread, previous);
        }

        return true;
    }

    private static bool RunOnLinux(int logicalProcessor, Action action)
    {
        ulong[] previous = new ulong[LinuxMaskWords];
        ulong[] target = new ulong[LinuxMaskWords];
        target[logicalProcessor / 64] = 1UL << (logicalProcessor % 64);
        nint size = LinuxMaskWords * sizeof(ulong);

        // Thread id 0 is the calling thread.
        if (sched_getaffinity(0, size, previous) != 0 || sched_setaffinity(0, size, target) != 0)
        {
            return false;
        }

        try
        {
            action();
        }
        finally
        {
            sched_setaffinity(0, size, previous);
        }

        return true;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern UIntPtr SetThreadAffinityMask(IntPtr thread, UIntPtr mask);

    [DllImport("libc")]
    private static extern int sched_getaffinity(int pid, nint size, ulong[] mask);

    [DllImport("libc")]
    private static extern int sched_setaffinity(int pid, nint size, ulong[] mask);
}
