/*
 * Copies memory readings from one hardware item into a shared SensorSnapshot. System memory
 * hardware supplies the RAM name, used, available and load values, and derives the total from used
 * plus available. GPU hardware supplies dedicated video memory used and total, each divided by
 * 1024. Within each loop, a later matching sensor overwrites the value an earlier one stored.
 */
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal static class MemorySensors
{
    public static void Read(IHardware hardware, SensorSnapshot snapshot)
    {
        // Memory hardware is handled before the GPU test, and any other hardware type changes
        // nothing.
        if (hardware.HardwareType == HardwareType.Memory)
        {
            ReadSystemMemory(hardware, snapshot);
            return;
        }

        if (Helpers.IsGpuHardware(hardware))
            ReadGpuMemory(hardware, snapshot);
    }

    private static void ReadSystemMemory(IHardware hardware, SensorSnapshot snapshot)
    {
        snapshot.MemoryName = hardware.Name;
        // This strips a trailing instance tag, so "Total Memory (#1)" becomes "Total Memory".
        // Names without " (#" are kept whole.
        var strip = snapshot.MemoryName.LastIndexOf(" (#", StringComparison.Ordinal);
        if (strip >= 0)
            snapshot.MemoryName = snapshot.MemoryName[..strip].TrimEnd();

        foreach (var sensor in hardware.Sensors)
        {
            if (!sensor.Value.HasValue)
                continue;

            var value = sensor.Value.Value;
            var name = Helpers.SensorName(sensor);

            // The virtual memory sensors hold the same words and come after the physical ones.
            if (name.Contains("virtual"))
                continue;

            if (sensor.SensorType == SensorType.Data)
            {
                if (name.Contains("memory used"))
                    snapshot.RamUsed = value;
                else if (name.Contains("memory available"))
                    snapshot.RamAvailable = value;
            }

            // Any Load sensor whose name holds "memory" is stored, and the last one seen wins.
            if (sensor.SensorType == SensorType.Load && name.Contains("memory"))
                snapshot.RamLoad = value;
        }

        // The total is set only when both parts were read. For example, used 10.5 plus available
        // 21.5 gives 32, in the sensors' own unit.
        if (snapshot.RamUsed.HasValue && snapshot.RamAvailable.HasValue)
            snapshot.RamTotal = snapshot.RamUsed.Value + snapshot.RamAvailable.Value;
    }

    private static void ReadGpuMemory(IHardware hardware, SensorSnapshot snapshot)
    {
        foreach (var sensor in hardware.Sensors)
        {
            if (!sensor.Value.HasValue)
                continue;

            var value = sensor.Value.Value;
            var name = Helpers.SensorName(sensor);

            var isUsed = name.Contains("memory used") || name.Contains("vram used")
                || name.Contains("dedicated memory used") || name.Contains("gpu memory used");
            var isTotal = name.Contains("memory total") || name.Contains("vram total")
                || name.Contains("dedicated memory total") || name.Contains("gpu memory total");

            // Both Data and SmallData are accepted, and the value is divided by 1024, so 8192 is
            // stored as 8.
            if ((sensor.SensorType == SensorType.Data || sensor.SensorType == SensorType.SmallData) && isUsed)
                snapshot.VramUsed = value / 1024f;
            if ((sensor.SensorType == SensorType.Data || sensor.SensorType == SensorType.SmallData) && isTotal)
                snapshot.VramTotal = value / 1024f;
        }
    }
}
