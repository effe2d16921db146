using System.Text;
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors;

public sealed class AmdCpuInfo
{
    public bool IsAmd { get; set; }

    /// <summary>
    /// Family with the extended family added, e.g. 0x19 for Zen 3.
    /// </summary>
    public int Family { get; set; }

    /// <summary>
    /// Model with the extended model in its high nibble.
    /// </summary>
    public int Model { get; set; }

    public int Stepping { get; set; }

    public string Name { get; set; } = string.Empty;

    public int PhysicalCoreCount { get; set; }

    public int LogicalProcessorCount { get; set; }

    /// <summary>
    /// Reads this machine's processor through CPUID; without CPUID (Arm) the vendor and name are
    /// empty and the counts come from the operating system.
    /// </summary>
    public static AmdCpuInfo Detect()
    {
        CpuIdReader.CpuIdResult vendor = CpuIdReader.Read(0, 0);
        int signature = CpuIdReader.Read(1, 0).Eax;
        uint maxExtended = CpuIdReader.GetMaxExtendedFunction();

        int baseFamily = (signature >> 8) & 0xF;
        int model = (signature >> 4) & 0xF;
        int family = baseFamily;

        // The extended fields count only for base family 6 (Intel) and 0Fh.
        if (baseFamily == 0xF)
        {
            family += (signature >> 20) & 0xFF;
        }

        if (baseFamily is 0x6 or 0xF)
        {
            model |= ((signature >> 16) & 0xF) << 4;
        }

        AmdCpuInfo info = new()
        {
            IsAmd = ToAscii(vendor.Ebx, vendor.Edx, vendor.Ecx) == "AuthenticAMD",
            Family = family,
            Model = model,
            Stepping = signature & 0xF,
            LogicalProcessorCount = Environment.ProcessorCount
        };

        if (maxExtended >= 0x80000004)
        {
            StringBuilder brand = new();

            for (int leaf = unchecked((int)0x80000002); leaf <= unchecked((int)0x80000004); leaf++)
            {
                CpuIdReader.CpuIdResult part = CpuIdReader.Read(leaf, 0);
                brand.Append(ToAscii(part.Eax, part.Ebx, part.Ecx, part.Edx));
            }

            info.Name = brand.ToString().Trim('\0', ' ');
        }

        int threadsPerCore = 1;

        if (info.IsAmd && maxExtended >= 0x80000008)
        {
            // Fn8000_0008 ECX[7:0] is the package's logical processor count minus one.
            info.LogicalProcessorCount = (CpuIdReader.Read(unchecked((int)0x80000008), 0).Ecx & 0xFF) + 1;
        }

        if (info.IsAmd && family >= 0x17 && maxExtended >= 0x8000001E)
        {
            // Fn8000_001E EBX[15:8] is the thread count per core minus one.
            threadsPerCore = ((CpuIdReader.Read(unchecked((int)0x8000001E), 0).Ebx >> 8) & 0xFF) + 1;
        }

        info.PhysicalCoreCount = Math.Max(1, info.LogicalProcessorCount / threadsPerCore);
        return info;
    }

    private static string ToAscii(params int[] registers)
    {
        return Encoding.ASCII.GetString(registers.SelectMany(BitConverter.GetBytes).ToArray());
    }
}
