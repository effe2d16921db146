/*
 * Sorts LibreHardwareMonitor sensors into reading slots by testing the SensorType first and then
 * looking for keywords in the sensor name after it is trimmed and lowercased. Several predicates
 * test exclusion words before inclusion words, so a name holding both kinds is rejected. The class
 * keeps no state, so callers can run the predicates in any order. The two readers below use
 * SensorName to match names of their own and use IsGpuHardware and the board-temperature
 * predicates to choose where a value is stored.
 */
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal static class Helpers
{
    /// <summary>
    /// Only the NVIDIA, AMD and Intel GPU hardware types return true. Every other hardware type
    /// returns false.
    /// </summary>
    public static bool IsGpuHardware(IHardware hardware)
    {
        return hardware.HardwareType == HardwareType.GpuNvidia
            || hardware.HardwareType == HardwareType.GpuAmd
            || hardware.HardwareType == HardwareType.GpuIntel;
    }

    public static bool IsGpuLoadSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Load) return false;
        var name = SensorName(sensor);
        // Exclusions run first. For example, "d3d video decode" holds "3d" but is rejected here
        // because it holds "decode".
        if (name.Contains("memory") || name.Contains("video engine") ||
            name.Contains("bus") || name.Contains("copy") ||
            name.Contains("encode") || name.Contains("decode")) return false;
        // A name passes if it holds "gpu core", "gpu usage", "gpu load" or "3d" anywhere, so "d3d
        // 3d" and "gpu core" both pass.
        return name == "gpu core" || name == "gpu usage" || name == "gpu load" || name == "d3d 3d"
            || name.Contains("gpu core") || name.Contains("gpu usage") || name.Contains("gpu load")
            || name.Contains("3d");
    }

    public static bool IsGpuCoreTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        var name = SensorName(sensor);
        // Names holding "junction" or "vram" are rejected here and picked up by
        // IsGpuMemoryTempSensor instead.
        if (name.Contains("memory") || name.Contains("junction") || name.Contains("vram")) return false;
        // Any remaining name that holds "core" or "edge" is accepted, including a bare "core".
        return name == "gpu core" || name.Contains("gpu core") || name.Contains("gpu temperature")
            || name.Contains("edge") || name.Contains("core");
    }

    public static bool IsGpuMemoryTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "memory junction", "junction", "memory temperature",
            "memory temp", "vram", "gpu memory", "hot spot memory");
    }

    public static bool IsGpuCoreClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        var name = SensorName(sensor);
        // The memory exclusion applies to all three inclusion words, so a name such as "graphics
        // memory" is rejected even though it holds "graphics".
        return (name.Contains("gpu core") || name == "core" || name.Contains("graphics"))
            && !name.Contains("memory");
    }

    public static bool IsGpuMemoryClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        return NameHasAny(sensor, "gpu memory", "memory clock", "vram clock", "mem clock");
    }

    public static bool IsGpuPowerSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Power) return false;
        // The bare "gpu" keyword accepts every power sensor whose name mentions gpu, whatever else
        // the name holds.
        return NameHasAny(sensor, "gpu", "board power", "total graphics", "graphics power",
            "chip power", "asic power", "package power");
    }

    public static bool IsGpuVoltageSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Voltage) return false;
        return NameHasAny(sensor, "gpu core", "vddc", "core voltage", "vcore", "gpu voltage", "graphics voltage");
    }

    public static bool IsGpuFanRpmSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Fan) return false;
        var name = SensorName(sensor);
        // A plain "fan" must match the whole name, while the other words may appear anywhere in
        // it. IsGpuFanControlSensor uses the same words for Control sensors.
        return name.Contains("gpu fan") || name.Contains("fan 1") || name.Contains("fan #1")
            || name.Contains("cooler") || name == "fan";
    }

    public static bool IsGpuFanControlSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Control) return false;
        var name = SensorName(sensor);
        return name.Contains("gpu fan") || name.Contains("fan 1") || name.Contains("fan #1") ||
               name.Contains("cooler") || name == "fan";
    }

    public static bool IsCpuTotalLoadSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Load) return false;
        var name = SensorName(sensor);
        // These exact names are accepted before the exclusions run, so "total" passes even though
        // the later checks would not cover it.
        if (name == "cpu total" || name == "total cpu" || name == "total") return true;
        if (name.Contains("gpu") || name.Contains("graphics") || name.Contains("d3d") ||
            name.Contains("memory") || name.Contains("thread")) return false;
        // Only the exact name "package" is accepted here, whereas "cpu package" may appear
        // anywhere in the name.
        return name.Contains("processor total") || name.Contains("cpu package") || name == "package";
    }

    public static bool IsCpuPackageTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "tctl", "tdie", "package", "cpu package", "cpu die",
            "die", "ccd", "ctl", "cpu temp", "processor temp");
    }

    public static bool IsCpuCoreMaxTempSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "core max", "max core", "maximum core", "cpu max", "hotspot", "hot spot");
    }

    public static bool IsCpuCoreTempSensor(ISensor sensor)
    {
        // This is the only predicate that also rejects a sensor with no current value.
        if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue) return false;
        var name = SensorName(sensor);
        // Names holding "max", "average" or "distance" are rejected, so a "core max" sensor
        // answers only IsCpuCoreMaxTempSensor.
        if (name.Contains("distance") || name.Contains("average") || name.Contains("max")
            || name.Contains("tctl") || name.Contains("tdie")) return false;
        // Any remaining name holding "core" or "ccd" passes. For example, "core #3" and "ccd1"
        // both qualify.
        return name.Contains("core") || name.Contains("p core") || name.Contains("e core")
            || name.Contains("cpu core") || name.Contains("ccd");
    }

    public static bool IsCpuPowerSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Power) return false;
        var name = SensorName(sensor);
        return name == "package" || name == "cpu package" || name.Contains("cpu package")
            || name.Contains("package power") || name.Contains("cpu power")
            || name.Contains("processor power") || name.Contains("total cpu")
            || name.Contains("ppt") || name.Contains("tdp") || name.Contains("ia cores")
            || name.Contains("core power");
    }

    public static bool IsCpuClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        var name = SensorName(sensor);
        // "core" alone already admits P-core and E-core clocks. IsPCoreClockSensor and
        // IsECoreClockSensor are used to tell those two apart.
        return name.Contains("core") || name.Contains("p core") || name.Contains("e core")
            || name.Contains("effective") || name.Contains("cpu clock");
    }

    public static bool IsBusClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        return NameHasAny(sensor, "bus speed", "bus clock", "bclk", "base clock",
            "reference clock", "external clock");
    }

    public static bool IsPCoreClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        return NameHasAny(sensor, "p core", "p-core", "performance core");
    }

    public static bool IsECoreClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        return NameHasAny(sensor, "e core", "e-core", "efficiency core");
    }

    public static bool IsCacheClockSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Clock) return false;
        // Each keyword is a substring test, so a name such as "ring clock" or "fclk" is enough to
        // match.
        return NameHasAny(sensor, "llc", "ring", "cache", "uncore", "fabric", "l3",
            "nb clock", "northbridge", "cpu nb", "mesh", "soc clock", "fclk", "uclk");
    }

    public static bool IsCpuVoltageSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Voltage) return false;
        var name = SensorName(sensor);
        // At least one CPU word must be present and none of the excluded words. For example, "cpu
        // soc" is rejected because it holds "soc".
        return (name.Contains("cpu") || name.Contains("vcore") || name.Contains("core voltage") ||
                name.Contains("vddcr cpu") || name.Contains("vid")) &&
               !name.Contains("soc") && !name.Contains("sa") && !name.Contains("ioc");
    }

    public static bool IsPCoreVoltageSensor(ISensor sensor)
    {
        // This uses the same names as IsPCoreClockSensor but for Voltage sensors, with the type
        // and name tests combined in one expression.
        return sensor.SensorType == SensorType.Voltage && NameHasAny(sensor, "p core", "p-core", "performance core");
    }

    public static bool IsECoreVoltageSensor(ISensor sensor)
    {
        return sensor.SensorType == SensorType.Voltage && NameHasAny(sensor, "e core", "e-core", "efficiency core");
    }

    public static bool IsCpuCurrentSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Current) return false;
        return NameHasAny(sensor, "vr", "vrm", "vout", "iout", "current", "icc", "tdc", "edc",
            "core current", "cpu current", "vcore current");
    }

    public static bool IsCpuFanRpmSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Fan) return false;
        // IsCpuFanControlSensor uses the same word list, applied to Control sensors instead of Fan
        // sensors.
        return NameHasAny(sensor, "cpu fan", "cpu_fan", "processor fan", "cpu cooler",
            "cpu opt", "cpu optional", "fan #1", "fan 1");
    }

    public static bool IsCpuFanControlSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Control) return false;
        return NameHasAny(sensor, "cpu fan", "cpu_fan", "processor fan", "cpu cooler",
            "cpu opt", "cpu optional", "fan #1", "fan 1");
    }

    public static bool IsPumpRpmSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Fan) return false;
        return NameHasAny(sensor, "pump", "aio", "water pump", "w pump", "wpump", "liquid");
    }

    public static bool IsPumpControlSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Control) return false;
        return NameHasAny(sensor, "pump", "aio", "water pump", "w pump", "wpump", "liquid");
    }

    public static bool IsVrmTemperatureSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "vrm", "vr mos", "vrm mos", "mos", "mosfet", "vcore vrm",
            "cpu vrm", "vr loop", "power stage");
    }

    public static bool IsPchTemperatureSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "pch", "chipset", "southbridge", "sb temp", "platform controller hub");
    }

    public static bool IsCpuSocketTemperatureSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "cpu socket", "socket", "cpu substrate", "tcase", "cpu external", "processor socket");
    }

    public static bool IsCaseFanRpmSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Fan) return false;
        // "fan #1" is left out here because the CPU fan predicates claim it.
        return NameHasAny(sensor, "system fan", "sys fan", "chassis fan", "case fan",
            "fan #2", "fan #3", "fan #4");
    }

    public static bool IsM2TemperatureSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        return NameHasAny(sensor, "m2", "m.2", "ssd socket", "m2 socket", "nvme", "pcie ssd");
    }

    public static bool IsStorageTemperatureSensor(ISensor sensor)
    {
        if (sensor.SensorType != SensorType.Temperature) return false;
        var name = SensorName(sensor);
        // Names that read as limits or thresholds are rejected before the exact-name check runs.
        if (name.Contains("critical") || name.Contains("warning") || name.Contains("limit")
            || name.Contains("threshold") || name.Contains("maximum") || name.Contains("max"))
            return false;
        // Only these four whole names count. For example, "composite temperature" passes but
        // "temperature 2" does not.
        return name == "composite temperature" || name == "composite"
            || name == "temperature" || name == "drive temperature";
    }

    /// <summary>
    /// Trimming and lowercasing with the invariant culture make every match ignore case and
    /// surrounding spaces.
    /// </summary>
    public static string SensorName(ISensor sensor) => sensor.Name.Trim().ToLowerInvariant();

    public static bool NameHasAny(ISensor sensor, params string[] names)
    {
        var sensorName = SensorName(sensor);
        // Each candidate is lowercased too, so mixed-case candidates still match. The result is
        // true when any one candidate is a substring, and false when no candidates are given.
        return names.Any(x => sensorName.Contains(x.ToLowerInvariant()));
    }
}
