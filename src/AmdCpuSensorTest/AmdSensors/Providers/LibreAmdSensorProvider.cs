/*
 * Reads AMD CPU sensors through LibreHardwareMonitor as a supplementary source. Initialize opens a
 * Computer with CPU monitoring enabled and keeps the first CPU device whose name matches an AMD
 * keyword. Each Update refreshes that device and its sub-devices, flattens every sensor into
 * Readings, and copies recognized load, temperature, power and bus-clock values into snapshot
 * fields that are still null. Readings is rebuilt on every Update, so it reflects only the last
 * call. Dispose closes the Computer, and Initialize calls it before opening a new one.
 */
using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace AmdCpuSensorTest.AmdSensors.Providers;

/// <summary>
/// Supplementary AMD sensor backend powered by
/// LibreHardwareMonitor.
/// </summary>
public sealed class LibreAmdSensorProvider : IAmdSensorProvider
{
    private readonly List<string> _errors = new();
    /// <summary>
    /// Rebuilt on each Update in depth-first order; that order decides which reading wins in
    /// ApplyBasicSnapshotMapping.
    /// </summary>
    private readonly List<LibreSensorReading> _readings = new();

    private Computer? _computer;
    private IHardware? _amdCpu;

    public string Name => "LibreHardwareMonitor";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public IReadOnlyList<LibreSensorReading> Readings => _readings;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();
        // Closes the computer an earlier call opened before a new one is made.
        Dispose();
        _readings.Clear();

        if (!cpuInfo.IsAmd)
        {
            _errors.Add(
                "Detected processor is not AMD."
            );
            return;
        }

        try
        {
            _computer = new Computer
            {
                IsCpuEnabled = true
            };

            _computer.Open();

            foreach (IHardware hardware
                     in _computer.Hardware)
            {
                if (hardware.HardwareType !=
                    HardwareType.Cpu)
                {
                    continue;
                }

                // Each CPU device is refreshed once before its name is tested. The loop stops at
                // the first match, so any later CPU device is never used.
                hardware.Update();

                if (IsAmdCpuHardware(hardware))
                {
                    _amdCpu = hardware;
                    break;
                }
            }

            // With no match, the Computer stays open but the provider remains unavailable until
            // Dispose or the next Initialize.
            if (_amdCpu is null)
            {
                _errors.Add(
                    "LibreHardwareMonitor did not expose " +
                    "an AMD CPU hardware device."
                );

                return;
            }

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            _errors.Add(
                "LibreHardwareMonitor initialization failed: " +
                ex.Message
            );
        }
    }

    public void Update(
        AmdCpuSensorSnapshot snapshot
    )
    {
        // Cleared before the availability check, so Readings is empty after a call that does
        // nothing. If an exception stops collection partway, Readings keeps whatever was gathered
        // up to that point.
        _readings.Clear();

        if (!IsAvailable || _amdCpu is null)
            return;

        try
        {
            // The whole device tree is refreshed before any sensor is collected, so collected
            // values come from this call's refresh.
            UpdateHardwareRecursive(_amdCpu);
            CollectSensorsRecursive(_amdCpu);
            ApplyBasicSnapshotMapping(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add(
                "LibreHardwareMonitor update failed: " +
                ex.Message
            );
        }
    }

    private static bool IsAmdCpuHardware(
        IHardware hardware
    )
    {
        string name =
            hardware.Name ?? string.Empty;

        // Matching is a case-insensitive substring test on the device name. For example, "AMD
        // Ryzen 7 5800X" matches on AMD, and any name containing fx in any case also matches.
        return
            name.Contains(
                "AMD",
                StringComparison.OrdinalIgnoreCase
            ) ||
            name.Contains(
                "Ryzen",
                StringComparison.OrdinalIgnoreCase
            ) ||
            name.Contains(
                "Athlon",
                StringComparison.OrdinalIgnoreCase
            ) ||
            name.Contains(
                "Phenom",
                StringComparison.OrdinalIgnoreCase
            ) ||
            name.Contains(
                "FX",
                StringComparison.OrdinalIgnoreCase
            );
    }

    private static void UpdateHardwareRecursive(
        IHardware hardware
    )
    {
        // The parent is refreshed first, then each sub-device recursively.
        hardware.Update();

        foreach (IHardware child
                 in hardware.SubHardware)
        {
            UpdateHardwareRecursive(child);
        }
    }

    private void CollectSensorsRecursive(
        IHardware hardware
    )
    {
        // A device's own sensors are added before its children's, giving pre-order. Null hardware
        // or sensor names become empty strings, so the name tests in the mapping never see null.
        foreach (ISensor sensor
                 in hardware.Sensors)
        {
            _readings.Add(
                new LibreSensorReading
                {
                    HardwareName =
                        hardware.Name ?? string.Empty,

                    Name =
                        sensor.Name ?? string.Empty,

                    SensorType =
                        sensor.SensorType,

                    Value = sensor.Value
                }
            );
        }

        foreach (IHardware child
                 in hardware.SubHardware)
        {
            CollectSensorsRecursive(child);
        }
    }

    private void ApplyBasicSnapshotMapping(
        AmdCpuSensorSnapshot snapshot
    )
    {
        // Every field uses ??=, so a value already in the snapshot is kept, and among several
        // matching readings the first in Readings order wins. Readings without a value are
        // skipped.
        foreach (LibreSensorReading reading
                 in _readings)
        {
            if (reading.Value is null)
                continue;

            float value =
                reading.Value.Value;

            if (reading.SensorType ==
                    SensorType.Load &&
                reading.Name.Equals(
                    "CPU Total",
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                snapshot.TotalLoadPercent ??=
                    value;
            }

            if (reading.SensorType ==
                SensorType.Temperature)
            {
                // The combined Tctl/Tdie name is tested before the exact Tctl and Tdie names, and
                // the else-if chain lets each reading feed only one branch. For example, "Core
                // (Tctl/Tdie)" fills package, Tctl and Tdie at once, while an exact "Tctl" fills
                // only Tctl and package.
                if (reading.Name.Contains(
                        "Tctl/Tdie",
                        StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.PackageTemperatureC ??=
                        value;

                    snapshot.TctlTemperatureC ??=
                        value;

                    snapshot.TdieTemperatureC ??=
                        value;
                }
                else if (reading.Name.Equals(
                             "Tctl",
                             StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.TctlTemperatureC ??=
                        value;

                    snapshot.PackageTemperatureC ??=
                        value;
                }
                else if (reading.Name.Equals(
                             "Tdie",
                             StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.TdieTemperatureC ??=
                        value;

                    snapshot.PackageTemperatureC ??=
                        value;
                }
                else if (reading.Name.Contains(
                             "CPU Package",
                             StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.PackageTemperatureC ??=
                        value;
                }
            }

            if (reading.SensorType ==
                SensorType.Power)
            {
                // Package is checked first, so a name containing both Package and SoC sets only
                // PackagePowerW. Power names matching none of the three are ignored.
                if (reading.Name.Contains(
                        "Package",
                        StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.PackagePowerW ??=
                        value;
                }
                else if (reading.Name.Contains(
                             "Cores",
                             StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.CorePowerW ??=
                        value;
                }
                else if (reading.Name.Contains(
                             "SoC",
                             StringComparison.OrdinalIgnoreCase))
                {
                    snapshot.SocPowerW ??=
                        value;
                }
            }

            if (reading.SensorType ==
                    SensorType.Clock &&
                reading.Name.Contains(
                    "Bus Speed",
                    StringComparison.OrdinalIgnoreCase))
            {
                snapshot.BusClockMHz ??=
                    value;
            }
        }
    }

    public void Dispose()
    {
        // A failing Close is swallowed, so the fields are still cleared and the provider ends
        // unavailable. Readings is not cleared here but on the next Initialize or Update.
        try
        {
            _computer?.Close();
        }
        catch
        {
        }

        _computer = null;
        _amdCpu = null;
        IsAvailable = false;
    }
}

/// <summary>
/// Holds one flattened sensor value captured during Update, keeping the device name alongside the
/// sensor's own name and type.
/// </summary>
public sealed class LibreSensorReading
{
    public string HardwareName { get; set; }
        = string.Empty;

    public string Name { get; set; }
        = string.Empty;

    public SensorType SensorType { get; set; }

    public float? Value { get; set; }

    public override string ToString()
    {
        // Formats up to three decimals with trailing zeros dropped, so 45.12345 shows as 45.123
        // and 45 as 45; a missing value shows as N/A. A full line reads like "AMD Ryzen 5 |
        // Temperature | Core (Tctl/Tdie) = 45.125".
        string value =
            Value.HasValue
                ? Value.Value.ToString("0.###")
                : "N/A";

        return
            $"{HardwareName} | " +
            $"{SensorType} | " +
            $"{Name} = {value}";
    }
}
