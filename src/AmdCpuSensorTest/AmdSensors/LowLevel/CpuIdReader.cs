using System.Runtime.Intrinsics.X86;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// CPUID on the current processor; where the instruction doesn't exist (Arm) every leaf reads as
/// zeros and there are no extended functions.
/// </summary>
public static class CpuIdReader
{
    public static uint GetMaxExtendedFunction()
    {
        return unchecked((uint)Read(unchecked((int)0x80000000), 0).Eax);
    }

    public static CpuIdResult Read(int leaf, int subleaf)
    {
        if (!X86Base.IsSupported)
        {
            return default;
        }

        (int eax, int ebx, int ecx, int edx) = X86Base.CpuId(leaf, subleaf);
        return new CpuIdResult(eax, ebx, ecx, edx);
    }

    public readonly record struct CpuIdResult(int Eax, int Ebx, int Ecx, int Edx);
}
