/*
 * Loads the WinRing0 library once in the constructor and records the result in IsAvailable, which
 * every read checks before calling native code. Dispose deinitializes the library and clears the
 * flag; after that, reads return false with zeroed outputs. PciReader uses the configuration-space
 * read.
 */
using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// PCI configuration and MSR reads through the WinRing0 driver's library (64-bit). The library is
/// optional: when it is missing or its driver doesn't load, the access is unavailable.
/// </summary>
public sealed class WinRing0PciAccess : IDisposable
{
    private const string Library = "WinRing0x64.dll";

    public WinRing0PciAccess()
    {
        try
        {
            // InitializeOls must succeed and GetDllStatus must return zero; if either fails, the
            // access stays unavailable.
            IsAvailable = InitializeOls() && GetDllStatus() == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            IsAvailable = false;
        }
    }

    public bool IsAvailable { get; private set; }

    public bool TryReadOnLogicalProcessor(uint index, int logicalProcessor, out uint eax, out uint edx)
    {
        eax = 0;
        edx = 0;

        // The affinity mask has one bit per logical processor, so only processors 0 to 63 are
        // reachable, e.g. processor 5 gives mask 0x20. The outputs stay zero when a check fails
        // before RdmsrTx runs.
        return IsAvailable &&
               logicalProcessor is >= 0 and < 64 &&
               RdmsrTx(index, out eax, out edx, (UIntPtr)(1UL << logicalProcessor));
    }

    public bool TryReadPciConfigDword(uint bus, uint device, uint function, uint register, out uint value)
    {
        value = 0;
        // Packs the address with the bus in bits 15–8, the device in bits 7–3 and the function in
        // bits 2–0, masking each field. E.g. bus 0, device 0x18, function 3 gives 0xC3.
        uint address = ((bus & 0xFF) << 8) | ((device & 0x1F) << 3) | (function & 0x7);
        return IsAvailable && ReadPciConfigDwordEx(address, register, out value);
    }

    public void Dispose()
    {
        if (IsAvailable)
        {
            DeinitializeOls();
            IsAvailable = false;
        }
    }

    [DllImport(Library)] private static extern bool InitializeOls();
    [DllImport(Library)] private static extern void DeinitializeOls();
    [DllImport(Library)] private static extern uint GetDllStatus();
    [DllImport(Library)] private static extern bool RdmsrTx(uint index, out uint eax, out uint edx, UIntPtr threadAffinityMask);
    [DllImport(Library)] private static extern bool ReadPciConfigDwordEx(uint pciAddress, uint register, out uint value);
}
