/*
 * Fills the snapshot's GPU fields from one GPU node's direct sensors, routing each sensor through
 * ReadSensor, where the first category that matches usually claims it. After all sensors are read,
 * a vendor-specific fallback is tried if no hotspot temperature was found. AMD is tried first,
 * then NVIDIA, with the vendor judged by hardware type or a case-insensitive name match.
 */
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal static class GpuSensors
{
    public static void Read(IHardware hardware, SensorSnapshot snapshot)
    {
        // If caller passed non-GPU hardware, bail out. Caller should call this
        // for each hardware item, including sub-hardware.
        if (!Helpers.IsGpuHardware(hardware))
        {
            return;
        }

        // Always set the name for GPU hardware so UI can display a friendly
        // GPU name even when we don't have full sensor coverage.
        snapshot.GpuName = hardware.Name;

        // Only this node's own sensors are read; for most fields a later sensor overwrites an
        // earlier one.
        foreach (ISensor sensor in hardware.Sensors)
        {
            ReadSensor(sensor, snapshot);
        }

        // Runs only while the hotspot is still empty. The NVIDIA block below checks that again, so
        // a value found here stops the NVIDIA fallback.
        if ((hardware.HardwareType == HardwareType.GpuAmd ||
             hardware.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
             hardware.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) &&
            !snapshot.GpuHotspot.HasValue &&
            AmdAdlxHotSpotFallback.TryRead(out double amdHotSpot))
        {
            snapshot.GpuHotspot = (float)amdHotSpot;
        }

        if ((hardware.HardwareType == HardwareType.GpuNvidia ||
             hardware.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
             hardware.Name.Contains("GeForce", StringComparison.OrdinalIgnoreCase)) &&
            !snapshot.GpuHotspot.HasValue &&
            NvidiaPawnIoHotSpotFallback.TryRead(hardware.Name, out double hotSpot))
        {
            snapshot.GpuHotspot = (float)hotSpot;
        }
    }

    private static void ReadSensor(ISensor sensor, SensorSnapshot snapshot)
    {
        if (!sensor.Value.HasValue)
        {
            return;
        }

        float value = sensor.Value.Value;
        string name = Helpers.SensorName(sensor);

        if (Helpers.IsGpuLoadSensor(sensor))
        {
            // A sensor named gpu core always wins; any other load sensor only fills an empty
            // field. For example, video engine, then gpu core, then memory controller leaves the
            // gpu core value.
            if (name == "gpu core" || !snapshot.GpuLoad.HasValue)
            {
                snapshot.GpuLoad = value;
            }

            return;
        }

        // Memory temperatures are excluded here so that a name like memory hot spot goes on to the
        // memory temperature test instead of becoming the hotspot.
        bool isMemoryThermalSensor = name.Contains("memory") || name.Contains("vram");
        if (sensor.SensorType == SensorType.Temperature && !isMemoryThermalSensor)
        {
            bool isExplicitHotSpot = name.Contains("hot spot") ||
                                     name.Contains("hotspot") ||
                                     name == "junction" ||
                                     name.Contains("gpu junction");
            if (isExplicitHotSpot)
            {
                snapshot.GpuHotspot = value;
                return;
            }
        }

        // Except for power, each test below returns on a match, so the first category that claims
        // a sensor takes it.
        if (Helpers.IsGpuMemoryTempSensor(sensor))
        {
            snapshot.GpuMemoryTemperature = value;
            return;
        }

        if (Helpers.IsGpuCoreTempSensor(sensor))
        {
            snapshot.GpuTemperature = value;
            return;
        }

        if (Helpers.IsGpuCoreClockSensor(sensor))
        {
            snapshot.GpuClock = value;
            return;
        }

        if (Helpers.IsGpuMemoryClockSensor(sensor))
        {
            snapshot.GpuMemoryClock = value;
            return;
        }

        // This branch does not return, so a power sensor still goes on to the voltage and fan
        // tests.
        if (Helpers.IsGpuPowerSensor(sensor))
        {
            // Preferred names always overwrite; other power sensors only fill an empty field. For
            // example, gpu core power followed by board power ends with the board power value.
            bool isPreferredGpuPowerSensor = name.Contains("gpu package") ||
                                             name.Contains("board power") ||
                                             name.Contains("total graphics") ||
                                             name.Contains("graphics power") ||
                                             name.Contains("gpu power");
            if (isPreferredGpuPowerSensor || !snapshot.GpuPower.HasValue)
            {
                snapshot.GpuPower = value;
            }
        }

        if (Helpers.IsGpuVoltageSensor(sensor))
        {
            snapshot.GpuVoltage = value;
            return;
        }

        if (Helpers.IsGpuFanRpmSensor(sensor))
        {
            snapshot.GpuFanRpm = value;
            return;
        }

        // The fan control value is stored as the fan percentage.
        if (Helpers.IsGpuFanControlSensor(sensor))
        {
            snapshot.GpuFanPercent = value;
        }

    }
}
