using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

/// <summary>
/// Reads a drive's temperature; with several drives the last one read wins.
/// </summary>
internal static class StorageSensors
{
    public static void Read(IHardware hardware, SensorSnapshot snapshot)
    {
        if (hardware.HardwareType != HardwareType.Storage)
            return;

        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.Value.HasValue && Helpers.IsStorageTemperatureSensor(sensor))
                snapshot.StorageTemperature = sensor.Value.Value;
        }
    }
}
