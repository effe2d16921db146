/*
 * Builds a logical-processor numbering from AmdCpuInfo's core and logical counts alone. It does
 * not query the operating system and assumes that each core's threads are adjacent.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// Logical processors numbered as Windows does: the threads of one core are adjacent, and on
/// Family 15h two cores form a compute unit.
/// </summary>
public sealed class AmdCpuTopology
{
    public int PhysicalCoreCount { get; private init; }

    public IReadOnlyList<AmdLogicalProcessorInfo> LogicalProcessors { get; private init; } =
        Array.Empty<AmdLogicalProcessorInfo>();

    public static AmdCpuTopology Detect(AmdCpuInfo cpuInfo)
    {
        int coreCount = Math.Max(1, cpuInfo.PhysicalCoreCount);
        // Clamping both counts keeps threadsPerCore at least 1. A remainder is dropped, e.g. 6
        // cores and 16 logical processors give 2 threads per core.
        int logicalCount = Math.Max(coreCount, cpuInfo.LogicalProcessorCount);
        int threadsPerCore = logicalCount / coreCount;
        int coresPerComputeUnit = cpuInfo.Family == 0x15 ? 2 : 1;

        List<AmdLogicalProcessorInfo> processors = new();

        for (int index = 0; index < logicalCount; index++)
        {
            // E.g. 16 logical processors on 8 cores: index 5 is the second thread of core 2. On
            // Family 15h, core 3 is in compute unit 1 and is not its primary.
            int coreId = index / threadsPerCore;
            bool primaryInCore = index % threadsPerCore == 0;

            processors.Add(new AmdLogicalProcessorInfo(
                index,
                coreId,
                primaryInCore,
                coreId / coresPerComputeUnit,
                primaryInCore && coreId % coresPerComputeUnit == 0));
        }

        return new AmdCpuTopology { PhysicalCoreCount = coreCount, LogicalProcessors = processors };
    }
}

public sealed record AmdLogicalProcessorInfo(
    int LogicalProcessorIndex,
    int CoreId,
    bool IsPrimaryThreadInCore,
    int ComputeUnitId,
    bool IsPrimaryThreadInComputeUnit);
