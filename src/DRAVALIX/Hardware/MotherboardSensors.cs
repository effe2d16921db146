/*
 * Fills fan, pump and board temperature fields of a SensorSnapshot from Motherboard and SuperIO
 * hardware. For each fan field, an exact sensor name is tried first. A looser keyword match fills
 * the field only while it is unset or not above zero. Both hardware types write into the same
 * snapshot, so a field set while reading one item can be kept or replaced while reading the next.
 */
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal static class MotherboardSensors
{
    public static void Read(IHardware hardware, SensorSnapshot snapshot)
    {
        // Only Motherboard and SuperIO pass this check, and only the Motherboard item supplies the
        // board name.
        if (hardware.HardwareType != HardwareType.Motherboard && hardware.HardwareType != HardwareType.SuperIO)
            return;

        if (hardware.HardwareType == HardwareType.Motherboard)
            snapshot.MotherboardName = hardware.Name;

        foreach (var sensor in hardware.Sensors)
            ReadSensor(sensor, snapshot);
    }

    private static void ReadSensor(ISensor sensor, SensorSnapshot snapshot)
    {
        if (!sensor.Value.HasValue)
            return;

        var value = sensor.Value.Value;
        var name = Helpers.SensorName(sensor);

        // The exact "CPU Fan" match overwrites the field unconditionally, even if a keyword match
        // filled it earlier.
        if (sensor.SensorType == SensorType.Fan && sensor.Name.Equals("CPU Fan", StringComparison.OrdinalIgnoreCase))
            snapshot.CpuFanRpm = value;
        else if (sensor.SensorType == SensorType.Control && sensor.Name.Equals("CPU Fan", StringComparison.OrdinalIgnoreCase))
            snapshot.CpuFanPercent = value;

        // The fallback replaces a missing or zero reading, so a stopped exact "CPU Fan" at 0 rpm
        // can be replaced by a later sensor that names both cpu and fan.
        if (sensor.SensorType == SensorType.Fan && (!snapshot.CpuFanRpm.HasValue || snapshot.CpuFanRpm.Value <= 0)
            && name.Contains("cpu") && name.Contains("fan"))
            snapshot.CpuFanRpm = value;
        if (sensor.SensorType == SensorType.Control && (!snapshot.CpuFanPercent.HasValue || snapshot.CpuFanPercent.Value <= 0)
            && name.Contains("cpu") && name.Contains("fan"))
            snapshot.CpuFanPercent = value;

        if (sensor.SensorType == SensorType.Fan && sensor.Name.Equals("Pump Fan", StringComparison.OrdinalIgnoreCase))
            snapshot.PumpRpm = value;
        else if (sensor.SensorType == SensorType.Control && sensor.Name.Equals("Pump Fan", StringComparison.OrdinalIgnoreCase))
            snapshot.PumpPercent = value;

        // "water" counts as a pump word here, which Helpers.IsPumpRpmSensor does not include.
        var isPumpName = name.Contains("pump") || name.Contains("aio") || name.Contains("water");
        if (sensor.SensorType == SensorType.Fan && (!snapshot.PumpRpm.HasValue || snapshot.PumpRpm.Value <= 0) && isPumpName)
            snapshot.PumpRpm = value;
        if (sensor.SensorType == SensorType.Control && (!snapshot.PumpPercent.HasValue || snapshot.PumpPercent.Value <= 0) && isPumpName)
            snapshot.PumpPercent = value;

        if (sensor.SensorType == SensorType.Fan && sensor.Name.Equals("System Fan #2", StringComparison.OrdinalIgnoreCase))
            snapshot.CaseFanRpm = value;

        // Besides the words Helpers.IsCaseFanRpmSensor uses, this list also accepts "cha fan" and
        // the spaced forms "fan 2" to "fan 4".
        var isCaseFanName = name.Contains("system fan") || name.Contains("sys fan") || name.Contains("chassis fan")
            || name.Contains("cha fan") || name.Contains("case fan")
            || name.Contains("fan #2") || name.Contains("fan #3") || name.Contains("fan #4")
            || name.Contains("fan 2") || name.Contains("fan 3") || name.Contains("fan 4");
        if (sensor.SensorType == SensorType.Fan && (!snapshot.CaseFanRpm.HasValue || snapshot.CaseFanRpm.Value <= 0) && isCaseFanName)
            snapshot.CaseFanRpm = value;

        // The else chain gives VRM first claim, so a sensor matching VRM is never tested for PCH
        // or socket.
        if (Helpers.IsVrmTemperatureSensor(sensor))
            snapshot.VrmTemperature = value;
        else if (Helpers.IsPchTemperatureSensor(sensor))
            snapshot.PchTemperature = value;
        else if (Helpers.IsCpuSocketTemperatureSensor(sensor))
            snapshot.CpuSocketTemperature = value;

        // This test is independent of the chain above. For example, "m2 socket" sets M2Temperature
        // and also CpuSocketTemperature, because it holds "socket".
        if (Helpers.IsM2TemperatureSensor(sensor))
            snapshot.M2Temperature = value;
    }
}
