/*
 * Fills the CPU readings of a SensorSnapshot from LibreHardwareMonitor hardware and picks a path
 * from the CPU's name. On AMD, scored sensor picks first overwrite temperature, power, voltage and
 * clock. A generic scan then fills temperature and power if they are still invalid. Last, a legacy
 * engine, started lazily, fills what is left. Intel takes the generic scan and then the Intel
 * engine, other CPUs take only the generic scan, and with no CPU hardware the AMD engine is
 * forced. Each engine is constructed at most once per instance and is kept until Dispose.
 */
using DRAVALIX.Hardware.AmdLegacy;
using DRAVALIX.Hardware.IntelLegacy;
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Hardware;

internal sealed class FenrovioCpuDetection : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose. Null until first needed, and null again if
    /// construction threw or Start returned false.
    /// </summary>
    private IntelLegacySensorEngine? _intelLegacySensorEngine;
    private AmdLegacySensorEngine? _amdLegacySensorEngine;
    /// <summary>
    /// Set before the construction attempt, so an engine that failed to start or threw is never
    /// retried on later Apply calls.
    /// </summary>
    private bool _intelInitAttempted;
    private bool _amdInitAttempted;

    public void Apply(IEnumerable<IHardware> hardwareList, SensorSnapshot snapshot)
    {
        // Only the first Cpu-type hardware is examined; any further CPU entries are ignored.
        var cpu = hardwareList.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        // The AMD test runs before the Intel test, so a name matching both takes the AMD path.
        if (cpu != null && IsAmdCpu(cpu))
        {
            ApplyPreferredAmdLhmSensors(cpu, snapshot);
            ApplyGenericLhmFallback(cpu, snapshot);
            ApplyAmdLegacyIfNeeded(snapshot);
            return;
        }

        if (cpu != null && IsIntelCpu(cpu))
        {
            ApplyGenericLhmFallback(cpu, snapshot);
            ApplyIntelLegacyIfNeeded(snapshot);
            return;
        }

        if (cpu != null)
        {
            ApplyGenericLhmFallback(cpu, snapshot);
            return;
        }

        if (cpu == null)
        {
            // With no CPU hardware at all, force makes the AMD engine run even if the snapshot
            // already holds valid values.
            ApplyAmdLegacyIfNeeded(snapshot, force: true);
        }
    }

    private static bool IsAmdCpu(IHardware hardware)
    {
        // A null name becomes empty, so it matches no vendor and the CPU falls to the generic
        // path.
        var name = hardware.Name ?? string.Empty;
        return hardware.HardwareType == HardwareType.Cpu &&
               (name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Threadripper", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsIntelCpu(IHardware hardware)
    {
        var name = hardware.Name ?? string.Empty;
        return hardware.HardwareType == HardwareType.Cpu &&
               name.Contains("Intel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lower-cases sensor names so the score rules can compare against lower-case
    /// literals, e.g. " CPU Package " becomes "cpu package".
    /// </summary>
    private static string Normalize(ISensor s) => (s.Name ?? string.Empty).Trim().ToLowerInvariant();

    private static void ApplyPreferredAmdLhmSensors(IHardware cpu, SensorSnapshot snapshot)
    {
        // Keeps sensors of the given type that have a value and drops names scoring 0. It returns
        // the highest score, breaks ties with the larger value, and returns null when nothing is
        // left.
        static float? PickBest(
            IEnumerable<ISensor> source,
            SensorType type,
            Func<string, int> score)
        {
            return source
                .Where(s => s.SensorType == type && s.Value.HasValue)
                .Select(s => new { Value = s.Value!.Value, Score = score(Normalize(s)) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Value)
                .Select(x => (float?)x.Value)
                .FirstOrDefault();
        }

        var allSensors = new List<ISensor>();
        CollectSensors(cpu, allSensors);

        // Example: "CPU (Tctl/Tdie)" normalizes to "cpu (tctl/tdie)" and scores 100, while "CCD1
        // (Tdie)" lacks "tctl" and matches no other rule, so it scores 0 and is dropped.
        var betterTemperature = PickBest(allSensors, SensorType.Temperature, name =>
            name == "cpu (tctl/tdie)" || name == "tctl/tdie" ? 100 :
            name.Contains("tctl") && name.Contains("tdie") ? 98 :
            name == "cpu die (average)" || name.Contains("cpu die average") ? 95 :
            name == "cpu die" || name == "cpu package" ? 92 :
            name.Contains("package") && !name.Contains("ccd") ? 88 :
            name.Contains("processor temp") || name == "cpu temp" ? 70 : 0);

        var betterPower = PickBest(allSensors, SensorType.Power, name =>
            name == "cpu package" || name == "cpu package power" ? 100 :
            name.Contains("cpu package power") ? 98 :
            name == "package power" || name == "package" ? 94 :
            name == "ppt" || name.Contains("package power tracking") ? 90 :
            name.Contains("cpu power") || name.Contains("processor power") ? 80 : 0);

        var betterLoad = PickBest(allSensors, SensorType.Load, name =>
            name == "cpu total" || name == "total cpu" ? 100 :
            name == "total" ? 95 :
            name.Contains("processor total") ? 90 :
            name == "cpu package" || name == "package" ? 80 : 0);

        // Example: "Core (SVI2 TFN)" contains svi2, tfn and core and scores 100. SoC rails are
        // kept out of the 95 and 85 tiers by the "soc" exclusions.
        var betterVoltage = PickBest(allSensors, SensorType.Voltage, name =>
            (name.Contains("svi3") || name.Contains("svi2")) && name.Contains("tfn") && (name.Contains("core") || name.Contains("vddcr cpu")) ? 100 :
            name.Contains("vddcr cpu") && !name.Contains("soc") ? 95 :
            name == "cpu vcore" || name == "vcore" ? 90 :
            name.Contains("core voltage") && !name.Contains("soc") ? 85 :
            name.Contains("cpu") && name.Contains("vid") ? 60 :
            name.Contains("core vid") ? 50 : 0);

        // Not scored: takes the highest core clock after excluding effective, bus, fabric and
        // memory clocks, e.g. 4500 and 4650 give 4650. Max over an empty nullable sequence yields
        // null.
        var betterClock = allSensors
            .Where(s => s.SensorType == SensorType.Clock && s.Value.HasValue)
            .Where(s =>
            {
                var name = Normalize(s);
                return name.Contains("core") &&
                       !name.Contains("effective") &&
                       !name.Contains("bus") &&
                       !name.Contains("fabric") &&
                       !name.Contains("memory");
            })
            .Select(s => (float?)s.Value!.Value)
            .Max();

        var betterBusClock = PickBest(allSensors, SensorType.Clock, name =>
            name == "bus speed" || name == "bus clock" ? 100 :
            name.Contains("bclk") || name.Contains("base clock") ? 95 :
            name.Contains("reference clock") ? 85 : 0);

        var betterCacheClock = PickBest(allSensors, SensorType.Clock, name =>
            name.Contains("fabric") || name.Contains("fclk") ? 100 :
            name.Contains("cpu nb") || name.Contains("northbridge") ? 90 :
            name.Contains("soc clock") ? 80 :
            name.Contains("uclk") ? 70 : 0);

        var betterCurrent = PickBest(allSensors, SensorType.Current, name =>
            (name.Contains("svi3") || name.Contains("svi2")) && name.Contains("tfn") ? 100 :
            name.Contains("cpu current") || name.Contains("core current") ? 90 :
            name.Contains("tdc") || name.Contains("edc") ? 75 :
            name.Contains("vcore current") || name.Contains("iout") ? 70 : 0);

        // Temperature, power, voltage and clock overwrite whatever the snapshot already holds when
        // the pick is positive. Load, bus clock, cache clock and current below only fill empty
        // fields.
        if (betterTemperature is > 0)
            snapshot.CpuTemperature = betterTemperature;

        if (betterPower is > 0)
            snapshot.CpuPower = betterPower;

        // Checks only HasValue, so a load pick of 0 is accepted, unlike the positive-only checks
        // elsewhere.
        if (!snapshot.CpuLoad.HasValue && betterLoad.HasValue)
            snapshot.CpuLoad = betterLoad;

        if (betterVoltage is > 0)
            snapshot.CpuVoltage = betterVoltage;

        if (betterClock is > 0)
            snapshot.CpuClock = betterClock;

        if (!snapshot.CpuBusClock.HasValue && betterBusClock is > 0)
            snapshot.CpuBusClock = betterBusClock;

        if (!snapshot.CpuCacheClock.HasValue && betterCacheClock is > 0)
            snapshot.CpuCacheClock = betterCacheClock;

        if (!snapshot.CpuCurrent.HasValue && betterCurrent is > 0)
            snapshot.CpuCurrent = betterCurrent;
    }

    /// <summary>
    /// Touches only temperature and power, and each only when Valid rejects the current value.
    /// Unmatched names score 20 instead of being dropped, so any positive reading can still win.
    /// </summary>
    private static void ApplyGenericLhmFallback(IHardware cpu, SensorSnapshot snapshot)
    {
        var sensors = new List<ISensor>();
        CollectSensors(cpu, sensors);

        if (!Valid(snapshot.CpuTemperature))
        {
            // Limit, threshold, critical and distance sensors are excluded because they describe
            // bounds rather than the current temperature.
            var bestTemp = sensors
                .Where(s => s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value.Value > 0)
                .Select(s => new { Value = s.Value!.Value, Name = Normalize(s) })
                .Where(x =>
                    !x.Name.Contains("distance") &&
                    !x.Name.Contains("limit") &&
                    !x.Name.Contains("critical") &&
                    !x.Name.Contains("threshold"))
                .Select(x =>
                {
                    // Example: "Core Max" scores 85 and beats "Core #3" at 70. Two "Core #n"
                    // sensors tie at 70, and the hotter one wins.
                    int score =
                        x.Name == "cpu package" || x.Name == "package" ? 100 :
                        x.Name.Contains("cpu package") ? 98 :
                        x.Name.Contains("tctl") && x.Name.Contains("tdie") ? 97 :
                        x.Name.Contains("cpu die") ? 95 :
                        x.Name.Contains("processor temp") || x.Name == "cpu temp" ? 90 :
                        x.Name.Contains("core max") || x.Name.Contains("max core") ? 85 :
                        x.Name.Contains("core") ? 70 :
                        20;

                    return new { x.Value, Score = score };
                })
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Value)
                .Select(x => (float?)x.Value)
                .FirstOrDefault();

            if (bestTemp is > 0)
                snapshot.CpuTemperature = bestTemp;
        }

        if (!Valid(snapshot.CpuPower))
        {
            var bestPower = sensors
                .Where(s => s.SensorType == SensorType.Power && s.Value.HasValue && s.Value.Value > 0)
                .Select(s => new { Value = s.Value!.Value, Name = Normalize(s) })
                .Select(x =>
                {
                    // Example: "Package" scores 98 and "IA Cores" scores 78, so the package
                    // reading is used when both exist.
                    int score =
                        x.Name == "cpu package" || x.Name == "cpu package power" ? 100 :
                        x.Name == "package power" || x.Name == "package" ? 98 :
                        x.Name.Contains("cpu package") ? 96 :
                        x.Name.Contains("package power") ? 94 :
                        x.Name.Contains("cpu power") || x.Name.Contains("processor power") ? 90 :
                        x.Name.Contains("total cpu") ? 86 :
                        x.Name.Contains("ppt") ? 82 :
                        x.Name.Contains("ia cores") ? 78 :
                        x.Name.Contains("cpu cores") ? 76 :
                        x.Name.Contains("core power") ? 72 :
                        x.Name.Contains("tdp") ? 65 :
                        20;

                    return new { x.Value, Score = score };
                })
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Value)
                .Select(x => (float?)x.Value)
                .FirstOrDefault();

            if (bestPower is > 0)
                snapshot.CpuPower = bestPower;
        }
    }

    /// <summary>
    /// Walks the hardware and all sub-hardware depth first and appends only sensors that have a
    /// value. It appends, so callers pass a fresh list.
    /// </summary>
    private static void CollectSensors(IHardware hardware, List<ISensor> sensors)
    {
        sensors.AddRange(hardware.Sensors.Where(s => s.Value.HasValue));
        foreach (var sub in hardware.SubHardware)
            CollectSensors(sub, sensors);
    }

    private void ApplyAmdLegacyIfNeeded(SensorSnapshot snapshot, bool force = false)
    {
        // Load, bus clock and current do not trigger the engine; they are filled only if it runs
        // for another reason.
        var needsFallback =
            force ||
            !Valid(snapshot.CpuTemperature) ||
            !Valid(snapshot.CpuPower) ||
            !Valid(snapshot.CpuClock) ||
            !Valid(snapshot.CpuVoltage);

        if (!needsFallback)
            return;

        if (!_amdInitAttempted)
        {
            _amdInitAttempted = true;
            try
            {
                _amdLegacySensorEngine = new AmdLegacySensorEngine();
                // When Start fails, the engine is disposed and nulled, so later calls return early
                // at the null check.
                if (!_amdLegacySensorEngine.Start())
                {
                    _amdLegacySensorEngine.Dispose();
                    _amdLegacySensorEngine = null;
                }
            }
            catch
            {
                // Disposes an engine that was constructed before the throw so its resources are
                // not left open.
                _amdLegacySensorEngine?.Dispose();
                _amdLegacySensorEngine = null;
            }
        }

        // A failed snapshot read changes nothing this call, but the engine is kept for the next
        // call.
        if (_amdLegacySensorEngine == null || !_amdLegacySensorEngine.TryGetSnapshot(out var amd))
            return;

        if (string.IsNullOrWhiteSpace(snapshot.CpuName) && !string.IsNullOrWhiteSpace(amd.CpuName))
            snapshot.CpuName = amd.CpuName;

        // Preference order is package, then Tdie, then Tctl.
        var temperature = amd.PackageTemperatureC ?? amd.TdieTemperatureC ?? amd.TctlTemperatureC;
        if (!Valid(snapshot.CpuTemperature) && temperature is > 0)
            snapshot.CpuTemperature = temperature;

        if (!Valid(snapshot.CpuCoreMaxTemperature))
        {
            // Uses the CCD maximum if present, otherwise the highest per-core reading.
            // DefaultIfEmpty yields 0 when every entry is null, and the positive check rejects it.
            // Example: [null, 61.5, 64.0] gives 64.0.
            var coreMax = amd.CcdMaxTemperatureC ??
                          (amd.CoreTemperaturesC.Count > 0
                              ? (float?)amd.CoreTemperaturesC.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(0f).Max()
                              : null);
            if (coreMax is > 0)
                snapshot.CpuCoreMaxTemperature = coreMax;
        }

        if (!Valid(snapshot.CpuPower) && amd.PackagePowerW is > 0)
            snapshot.CpuPower = amd.PackagePowerW;

        // Accepts any non-null load, including 0.
        if (!Valid(snapshot.CpuLoad) && amd.TotalLoadPercent is not null)
            snapshot.CpuLoad = amd.TotalLoadPercent;

        // Prefers the peak clock, then the average core clock, then the effective clock.
        var clock = amd.PeakClockMHz ?? amd.AverageCoreClockMHz ?? amd.EffectiveClockMHz;
        if (!Valid(snapshot.CpuClock) && clock is > 0)
            snapshot.CpuClock = clock;

        var voltage = amd.CoreVoltageV ?? amd.CoreVidV;
        if (!Valid(snapshot.CpuVoltage) && voltage is > 0)
            snapshot.CpuVoltage = voltage;

        if (!Valid(snapshot.CpuBusClock) && amd.BusClockMHz is > 0)
            snapshot.CpuBusClock = amd.BusClockMHz;

        if (!Valid(snapshot.CpuCurrent) && amd.CpuTelemetryCurrentA is > 0)
            snapshot.CpuCurrent = amd.CpuTelemetryCurrentA;
    }

    private void ApplyIntelLegacyIfNeeded(SensorSnapshot snapshot)
    {
        // Voltage is not part of this trigger, unlike on the AMD path, and the Intel engine never
        // sets it.
        var needsFallback =
            !Valid(snapshot.CpuTemperature) ||
            !Valid(snapshot.CpuPower) ||
            !Valid(snapshot.CpuClock);

        if (!needsFallback)
            return;

        if (!_intelInitAttempted)
        {
            _intelInitAttempted = true;
            try
            {
                // Given the logical processor count of the machine.
                _intelLegacySensorEngine = new IntelLegacySensorEngine(Environment.ProcessorCount);
                if (!_intelLegacySensorEngine.Start())
                {
                    _intelLegacySensorEngine.Dispose();
                    _intelLegacySensorEngine = null;
                }
            }
            catch
            {
                _intelLegacySensorEngine?.Dispose();
                _intelLegacySensorEngine = null;
            }
        }

        if (_intelLegacySensorEngine == null || !_intelLegacySensorEngine.TryGetLatestSnapshot(out var intel))
            return;

        // Engine values are cast to float and written only into fields Valid still rejects.
        if (!Valid(snapshot.CpuTemperature) && intel.PackageTemperatureC is not null)
            snapshot.CpuTemperature = (float)intel.PackageTemperatureC.Value;

        if (!Valid(snapshot.CpuCoreMaxTemperature) && intel.CoreMaxTemperatureC is not null)
            snapshot.CpuCoreMaxTemperature = (float)intel.CoreMaxTemperatureC.Value;

        if (!Valid(snapshot.CpuPower) && intel.PackagePowerW is not null)
            snapshot.CpuPower = (float)intel.PackagePowerW.Value;

        if (!Valid(snapshot.CpuClock) && intel.MaxCoreClockMHz is not null)
            snapshot.CpuClock = (float)intel.MaxCoreClockMHz.Value;
    }

    /// <summary>
    /// Rejects null, NaN, infinities, zero and negatives, e.g. -1 or 0 both count as missing.
    /// </summary>
    private static bool Valid(float? value)
        => value.HasValue && !float.IsNaN(value.Value) && !float.IsInfinity(value.Value) && value.Value > 0f;

    /// <summary>
    /// Each disposal is wrapped separately so a throw from one engine does not skip the other. The
    /// attempt flags stay set, so Apply does not recreate engines after Dispose.
    /// </summary>
    public void Dispose()
    {
        try { _intelLegacySensorEngine?.Dispose(); } catch { }
        try { _amdLegacySensorEngine?.Dispose(); } catch { }
        _intelLegacySensorEngine = null;
        _amdLegacySensorEngine = null;
    }
}
