using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Measures the time-stamp counter against the system timer. RDTSC has no managed form, so it
/// runs as a few bytes of machine code in executable memory (64-bit x86 on Windows and Linux).
/// </summary>
public static unsafe class TscClockReader
{
    private const int MeasureMilliseconds = 20;

    // rdtsc; shl rdx, 32; or rax, rdx; ret
    private static readonly byte[] RdtscCode = { 0x0F, 0x31, 0x48, 0xC1, 0xE2, 0x20, 0x48, 0x09, 0xD0, 0xC3 };

    private static readonly Lazy<IntPtr> Rdtsc = new(CreateRdtsc);

    /// <summary>
    /// The counter runs at a fixed rate, so it is measured once, on the first call.
    /// </summary>
    private static readonly Lazy<double?> FrequencyMHz = new(MeasureFrequencyMHz);

    public static bool TryGetTscFrequencyMHz(out double frequencyMHz)
    {
        frequencyMHz = FrequencyMHz.Value ?? 0;
        return FrequencyMHz.Value.HasValue;
    }

    private static double? MeasureFrequencyMHz()
    {
        IntPtr code = Rdtsc.Value;

        if (code == IntPtr.Zero)
        {
            return null;
        }

        delegate* unmanaged<ulong> readTsc = (delegate* unmanaged<ulong>)code;

        long startTime = Stopwatch.GetTimestamp();
        ulong startTsc = readTsc();
        Thread.Sleep(MeasureMilliseconds);
        ulong endTsc = readTsc();
        long endTime = Stopwatch.GetTimestamp();

        double seconds = (double)(endTime - startTime) / Stopwatch.Frequency;

        if (seconds <= 0 || endTsc <= startTsc)
        {
            return null;
        }

        return (endTsc - startTsc) / seconds / 1e6;
    }

    private static IntPtr CreateRdtsc()
    {
        if (!X86Base.X64.IsSupported)
        {
            return IntPtr.Zero;
        }

        IntPtr memory = IntPtr.Zero;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE
                memory = VirtualAlloc(IntPtr.Zero, (UIntPtr)RdtscCode.Length, 0x3000, 0x40);
            }
            else if (OperatingSystem.IsLinux())
            {
                // PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS
                memory = mmap(IntPtr.Zero, RdtscCode.Length, 0x7, 0x22, -1, 0);
                memory = memory == new IntPtr(-1) ? IntPtr.Zero : memory;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return IntPtr.Zero;
        }

        if (memory != IntPtr.Zero)
        {
            Marshal.Copy(RdtscCode, 0, memory, RdtscCode.Length);
        }

        return memory;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint allocationType, uint protect);

    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr address, nint length, int protection, int flags, int fd, nint offset);
}
