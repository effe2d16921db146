/*
 * Reads one CPU hardware node and all its nested sub-hardware into the shared snapshot, picking
 * one value per field when several sensors compete. Read walks the sensors through
 * EnumerateSensors. It writes load, bus clock, per-core-type clocks, voltages and current as it
 * goes. Temperature, power and the overall clock are gathered in locals and written once after the
 * loop. Nodes that are not CPUs return before the snapshot is touched, so the service can pass
 * every node in its tree to this method.
 */
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal static class CpuSensors
{
    public static void Read(IHardware hardware, SensorSnapshot snapshot)
    {
        // Temperature candidates, resolved at the end in this priority: package, then core max,
        // then hottest core, then the first plausible reading of any kind.
        float? packageTemperature = null;
        float? coreMaxTemperature = null;
        float? coreTemperature = null;
        float? cpuTempFallback = null;
        float? clock = null;
        float? package = null;
        // Rank of the power sensor currently held in package; a later sensor replaces it only with
        // a strictly higher rank.
        int packageScore = 0;

        if (hardware.HardwareType != HardwareType.Cpu)
        {
            return;
        }

        // Set before any sensor is read, so the CPU name appears even when no sensor has a value.
        snapshot.CpuName = hardware.Name;

        foreach (ISensor sensor in EnumerateSensors(hardware))
        {
            // Sensors without a current reading are skipped and never become candidates.
            if (!sensor.Value.HasValue)
            {
                continue;
            }

            float value = sensor.Value.Value;

            if (Helpers.IsCpuTotalLoadSensor(sensor))
            {
                snapshot.CpuLoad = value;
                continue;
            }

            if (sensor.SensorType == SensorType.Temperature)
            {
                string tempName = Helpers.SensorName(sensor);

                // Keeps the first positive temperature whose name does not describe a margin or
                // limit. This test runs before the package and core tests, so a package or core
                // sensor can also become this fallback.
                if (!tempName.Contains("distance") &&
                    !tempName.Contains("limit") &&
                    !tempName.Contains("critical") &&
                    !tempName.Contains("threshold") &&
                    value > 0 &&
                    cpuTempFallback is null)
                {
                    cpuTempFallback = value;
                }

                // The last matching package sensor wins. Names with core max or average are
                // excluded here so they can still reach the core tests below.
                if (Helpers.IsCpuPackageTempSensor(sensor) && !tempName.Contains("core max") && !tempName.Contains("average"))
                {
                    packageTemperature = value;
                    continue;
                }

                if (Helpers.IsCpuCoreMaxTempSensor(sensor))
                {
                    coreMaxTemperature = value;
                    continue;
                }

                if (Helpers.IsCpuCoreTempSensor(sensor))
                {
                    // Tracks the hottest core, e.g. readings 61, 74 and 68 leave 74.
                    if (coreTemperature is null || value > coreTemperature.Value)
                    {
                        coreTemperature = value;
                    }

                    continue;
                }
            }

            if (sensor.SensorType == SensorType.Power)
            {
                string powerName = Helpers.SensorName(sensor);
                // Arms are tested top to bottom and the first match decides, so exact names
                // outrank substring matches; any other power sensor still gets a rank of 10.
                int score = powerName switch
                {
                    "cpu package" => 100,
                    "cpu package power" => 100,
                    "package power" => 98,
                    "package" => 96,
                    _ when powerName.Contains("cpu package") => 95,
                    _ when powerName.Contains("package power") => 92,
                    _ when powerName.Contains("cpu power") => 85,
                    _ when powerName.Contains("processor power") => 82,
                    _ when powerName.Contains("ppt") => 75,
                    _ when powerName.Contains("ia cores") => 70,
                    _ when powerName.Contains("cpu cores") => 68,
                    _ when powerName == "cores" => 65,
                    _ when powerName.Contains("core power") => 60,
                    _ when powerName.Contains("tdp") => 55,
                    _ => 10
                };

                // Ties keep the earlier sensor. For example, ppt (75), then cpu package power
                // (100), then package (96) ends with the cpu package power value.
                if (score > 0 && value > 0 && (package is null || score > packageScore))
                {
                    package = value;
                    packageScore = score;
                }
            }
            else if (Helpers.IsBusClockSensor(sensor))
            {
                snapshot.CpuBusClock = value;
            }
            else
            {
                // These tests are independent, so one sensor can fill several fields; for each
                // field the last matching sensor wins.
                if (Helpers.IsPCoreClockSensor(sensor))
                {
                    snapshot.CpuPCoreClock = value;
                }

                if (Helpers.IsECoreClockSensor(sensor))
                {
                    snapshot.CpuECoreClock = value;
                }

                if (Helpers.IsCacheClockSensor(sensor))
                {
                    snapshot.CpuCacheClock = value;
                }

                if (Helpers.IsCpuClockSensor(sensor))
                {
                    // The overall clock is the highest matching clock, e.g. 4200 and 5100 give
                    // 5100.
                    if (clock is null || value > clock.Value)
                    {
                        clock = value;
                    }
                }

                if (Helpers.IsCpuVoltageSensor(sensor))
                {
                    snapshot.CpuVoltage = value;
                }

                if (Helpers.IsPCoreVoltageSensor(sensor))
                {
                    snapshot.CpuPCoreVoltage = value;
                }

                if (Helpers.IsECoreVoltageSensor(sensor))
                {
                    snapshot.CpuECoreVoltage = value;
                }

                if (Helpers.IsCpuCurrentSensor(sensor))
                {
                    snapshot.CpuCurrent = value;
                }
            }
        }

        // Power and clock are written only when found; otherwise a value already in the snapshot
        // is kept.
        if (package.HasValue)
        {
            snapshot.CpuPower = package.Value;
        }

        if (clock.HasValue)
        {
            snapshot.CpuClock = clock.Value;
        }

        // Always assigned, so this becomes null when neither a core max nor any core temperature
        // was seen.
        snapshot.CpuCoreMaxTemperature = coreMaxTemperature ?? coreTemperature;
        snapshot.CpuTemperature = packageTemperature ?? coreMaxTemperature ?? coreTemperature ?? cpuTempFallback;
    }


    /// <summary>
    /// Lazily yields the node's own sensors first, then recurses depth-first into each
    /// sub-hardware.
    /// </summary>
    private static IEnumerable<ISensor> EnumerateSensors(IHardware hardware)
    {
        foreach (ISensor sensor in hardware.Sensors)
        {
            yield return sensor;
        }

        foreach (IHardware subHardware in hardware.SubHardware)
        {
            foreach (ISensor sensor in EnumerateSensors(subHardware))
            {
                yield return sensor;
            }
        }
    }
}
