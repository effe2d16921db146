/*
 * Reads sensor data on AMD processors of families 17h, 19h and 1Ah from up to three backends
 * (MSRs, SMN registers and a RyzenAdj SMU interface) and fills an AmdCpuSensorSnapshot. Initialize
 * must run first; it checks vendor and family, builds the topology and backends, reads the energy
 * unit and sets IsAvailable. Each Update then runs the readers in a fixed order, and most fields
 * are set with ??=, so the first source to fill a field keeps it. Energy and APERF figures need a
 * previous sample, so they appear from the second Update on.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

/// <summary>
/// Keeps per-core and package counter baselines between Update calls, so one instance should serve
/// one processor for its lifetime or be re-initialized.
/// </summary>
public sealed class ZenAmdSensorProvider : IAmdSensorProvider
{
    /// <summary>
    /// Collects messages from Initialize and Update; it is cleared only by Initialize, so update
    /// failures accumulate across calls.
    /// </summary>
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private AmdCpuTopology? _topology;

    /// <summary>
    /// Raw MSR backend; owned by this provider and disposed in Dispose, while _msrReader and
    /// _zenClockReader only wrap it.
    /// </summary>
    private PawnIoMsrAccess? _msrAccess;
    private MsrReader? _msrReader;

    /// <summary>
    /// SMN and RyzenAdj backends are also owned here; either can be unavailable while the provider
    /// as a whole is still available.
    /// </summary>
    private PawnIoSmnAccess? _smnAccess;
    private ZenClockReader? _zenClockReader;
    private RyzenAdjSmuAccess? _ryzenAdj;

    /// <summary>
    /// Last APERF, MPERF and core energy readings per core id, used to turn the running counters
    /// into per-second rates.
    /// </summary>
    private readonly Dictionary<int, CoreCounterSample> _previousCoreSamples = new();

    /// <summary>
    /// Joules per energy-counter unit; zero means the power-unit MSR was not read, and both power
    /// calculations then skip.
    /// </summary>
    private double _energyUnitJ;
    private ulong _previousPackageEnergy;
    /// <summary>
    /// Environment.TickCount64 of the previous package reading; zero marks that no baseline exists
    /// yet.
    /// </summary>
    private long _previousPackageTimestamp;
    private List<float?> _latestCcdTemperatures = new();

    // MSR constants
    private const uint MSR_PWR_UNIT = 0xC0010299;
    /// <summary>
    /// Energy status MSRs are running counters; only differences between two readings carry
    /// meaning.
    /// </summary>
    private const uint MSR_CORE_ENERGY_STATUS = 0xC001029A;
    private const uint MSR_PACKAGE_ENERGY_STATUS = 0xC001029B;
    private const uint MSR_HW_PSTATE_STATUS = 0xC0010293;
    private const uint MSR_PSTATE_STATUS = 0xC0010063;
    private const uint MSR_APERF = 0xC00000E8;
    private const uint MSR_MPERF = 0xC00000E7;

    // SMN/SVI constants
    private const uint SMN_SVI_BASE = 0x0005A000;

    /// <summary>
    /// Family names are in hexadecimal, matching the values IsSupportedFamily accepts: 0x17, 0x19
    /// and 0x1A.
    /// </summary>
    public string Name => "AMD Zen / Family 17h-1Ah";

    /// <summary>
    /// True when at least one of the MSR, SMN or RyzenAdj backends reported itself available during
    /// Initialize; Dispose resets it.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        // Everything is reset and released first, so a failed or repeated Initialize never keeps
        // state or an open handle from an earlier processor.
        _errors.Clear();
        // Dispose also clears _cpuInfo and IsAvailable, so after an early return below Update does
        // nothing.
        Dispose();
        _energyUnitJ = 0;
        _previousPackageEnergy = 0;
        _previousPackageTimestamp = 0;
        _latestCcdTemperatures.Clear();
        _previousCoreSamples.Clear();

        // Vendor and family checks come before any backend is created, so an unsupported processor
        // opens no handles.
        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (!IsSupportedFamily(cpuInfo.Family))
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h " +
                        "is not supported by Zen provider.");
            return;
        }

        try
        {
            // If a constructor below throws, the objects already assigned stay referenced and
            // IsAvailable remains false; the next Dispose or Initialize releases them.
            _cpuInfo = cpuInfo;
            _topology = AmdCpuTopology.Detect(cpuInfo);

            _msrAccess = new PawnIoMsrAccess(cpuInfo);
            _msrReader = new MsrReader(_msrAccess);
            _zenClockReader = new ZenClockReader(cpuInfo, _msrReader);
            _smnAccess = new PawnIoSmnAccess(cpuInfo);
            _ryzenAdj = new RyzenAdjSmuAccess();

            // Must run after _msrReader exists and before any Update, because both power
            // calculations require a positive _energyUnitJ.
            InitializeEnergyUnit();

            IsAvailable =
                _msrReader.IsAvailable ||
                _smnAccess.IsAvailable ||
                _ryzenAdj.IsAvailable;

            if (!IsAvailable)
            {
                _errors.Add(
                    "Neither MSR, SMN nor RyzenAdj backend is available.");
            }
        }
        catch (Exception ex)
        {
            _errors.Add("Zen provider initialization failed: " +
                        ex.Message);
        }
    }

    /// <summary>
    /// Order matters: MSR package power is tried before RyzenAdj socket power, and SMN Tctl before
    /// RyzenAdj Tctl, because the later readers only fill fields still null. Any exception stops
    /// the remaining readers for this call and is appended to Errors.
    /// </summary>
    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable || _cpuInfo == null)
        {
            return;
        }

        try
        {
            UpdatePackagePower(snapshot);
            UpdateBusClock(snapshot);
            UpdatePerCoreData(snapshot);
            UpdateSmnSensors(snapshot);
            UpdateSviVoltages(snapshot);
            UpdateRyzenAdjSensors(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add("Zen provider update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills the remaining gaps in the snapshot from the SMU through RyzenAdj. Every reading must
    /// pass its plausibility check, limits must also be positive, and each percentage is derived
    /// from whatever value and limit the snapshot holds after this step, whichever source supplied
    /// them.
    /// </summary>
    private void UpdateRyzenAdjSensors(AmdCpuSensorSnapshot snapshot)
    {
        if (_ryzenAdj == null ||
            !_ryzenAdj.IsAvailable ||
            _cpuInfo == null)
        {
            return;
        }

        if (_ryzenAdj.TryGetTctlValue(out float tctl) &&
            IsReasonableTemperature(tctl))
        {
            // Tctl is stored as read; Tdie is derived from it with the same name-based offset the
            // SMN path uses.
            snapshot.TctlTemperatureC ??= tctl;

            float? tdie = GetTdieTemperature(tctl, _cpuInfo.Name);

            if (tdie.HasValue && IsReasonableTemperature(tdie.Value))
            {
                snapshot.TdieTemperatureC ??= tdie.Value;
            }

            // Package temperature prefers Tdie and falls back to Tctl when no offset applies or
            // Tdie is null.
            snapshot.PackageTemperatureC ??=
                tdie ?? tctl;
        }

        if (_ryzenAdj.TryGetFclk(out float fclk) &&
            IsReasonableClock(fclk))
        {
            snapshot.FclkMHz ??= fclk;
        }

        if (_ryzenAdj.TryGetMemClock(out float memClk) &&
            IsReasonableClock(memClk))
        {
            snapshot.MemoryClockMHz ??= memClk;
        }

        if (_ryzenAdj.TryGetTctlLimit(out float tctlLimit) &&
            IsReasonableTemperature(tctlLimit) &&
            tctlLimit > 0)
        {
            snapshot.ThermalLimitC ??= tctlLimit;
        }

        // Example: Tctl 72 °C against a 90 °C limit gives 72 / 90 * 100 = 80 percent.
        if (snapshot.TctlTemperatureC != null &&
            snapshot.ThermalLimitC != null &&
            snapshot.ThermalLimitC.Value > 0)
        {
            float thermalPercent =
                snapshot.TctlTemperatureC.Value /
                snapshot.ThermalLimitC.Value * 100;

            if (IsReasonablePercent(thermalPercent))
            {
                snapshot.ThermalLimitPercent ??= thermalPercent;
            }
        }

        if (_ryzenAdj.TryGetSocketPower(out float socketPower) &&
            IsReasonablePower(socketPower))
        {
            snapshot.PackagePowerW ??= socketPower;
        }

        if (_ryzenAdj.TryGetSocPower(out float socPower) &&
            IsReasonablePower(socPower))
        {
            snapshot.SocPowerW ??= socPower;
        }

        if (_ryzenAdj.TryGetSocVoltage(out float socVoltage) &&
            IsReasonableVoltage(socVoltage))
        {
            snapshot.SocVoltageV ??= socVoltage;
        }

        // The fast value is preferred; the STAPM value is read only when the fast value is missing
        // or implausible.
        float? pptPower = null;

        if (_ryzenAdj.TryGetFastValue(out float faValue) &&
            IsReasonablePower(faValue))
        {
            pptPower = faValue;
        }
        else if (_ryzenAdj.TryGetStapmValue(out float stValue) &&
                 IsReasonablePower(stValue))
        {
            pptPower = stValue;
        }

        // The limit is chosen by the same preference but independently of the value chosen above.
        float? pptLimit = null;

        if (_ryzenAdj.TryGetFastLimit(out float faLimit) &&
            IsReasonablePower(faLimit) &&
            faLimit > 0)
        {
            pptLimit = faLimit;
        }
        else if (_ryzenAdj.TryGetStapmLimit(out float stLimit) &&
                 IsReasonablePower(stLimit) &&
                 stLimit > 0)
        {
            pptLimit = stLimit;
        }

        if (pptPower.HasValue)
        {
            snapshot.PptPowerW ??= pptPower.Value;
        }

        if (pptLimit.HasValue)
        {
            snapshot.PptLimitW ??= pptLimit.Value;
        }

        // Example: 30 W against a 40 W limit gives 75 percent; results above 1000 percent are
        // dropped by IsReasonablePercent.
        if (snapshot.PptPowerW != null &&
            snapshot.PptLimitW != null &&
            snapshot.PptLimitW.Value > 0)
        {
            float pptPercent =
                snapshot.PptPowerW.Value /
                snapshot.PptLimitW.Value * 100;

            if (IsReasonablePercent(pptPercent))
            {
                snapshot.PptPercent ??= pptPercent;
            }
        }

        if (_ryzenAdj.TryGetTdcValue(out float tdc) &&
            IsReasonableCurrent(tdc))
        {
            snapshot.TdcCurrentA ??= tdc;
        }

        if (_ryzenAdj.TryGetTdcLimit(out float tdcLimit) &&
            IsReasonableCurrent(tdcLimit) &&
            tdcLimit > 0)
        {
            snapshot.TdcLimitA ??= tdcLimit;
        }

        if (snapshot.TdcCurrentA != null &&
            snapshot.TdcLimitA != null &&
            snapshot.TdcLimitA.Value > 0)
        {
            float tdcPercent =
                snapshot.TdcCurrentA.Value /
                snapshot.TdcLimitA.Value * 100;

            if (IsReasonablePercent(tdcPercent))
            {
                snapshot.TdcPercent ??= tdcPercent;
            }
        }

        if (_ryzenAdj.TryGetEdcValue(out float edc) &&
            IsReasonableCurrent(edc))
        {
            snapshot.EdcCurrentA ??= edc;
        }

        if (_ryzenAdj.TryGetEdcLimit(out float edcLimit) &&
            IsReasonableCurrent(edcLimit) &&
            edcLimit > 0)
        {
            snapshot.EdcLimitA ??= edcLimit;
        }

        if (snapshot.EdcCurrentA != null &&
            snapshot.EdcLimitA != null &&
            snapshot.EdcLimitA.Value > 0)
        {
            float edcPercent =
                snapshot.EdcCurrentA.Value /
                snapshot.EdcLimitA.Value * 100;

            if (IsReasonablePercent(edcPercent))
            {
                snapshot.EdcPercent ??= edcPercent;
            }
        }

        UpdateRyzenAdjPerCoreSensors(snapshot);
    }

    /// <summary>
    /// Adds per-core clock, power, temperature and voltage from RyzenAdj into slots that the MSR
    /// path left null, then recomputes the aggregates. Core indices run from 0 to the physical core
    /// count minus one.
    /// </summary>
    private void UpdateRyzenAdjPerCoreSensors(
        AmdCpuSensorSnapshot snapshot)
    {
        if (_ryzenAdj == null ||
            !_ryzenAdj.IsAvailable ||
            _cpuInfo == null)
        {
            return;
        }

        // The count is at least 1 even when topology and cpu info report zero cores, so the lists
        // always have a slot.
        int coreCount =
            Math.Max(1,
                _topology?.PhysicalCoreCount ??
                _cpuInfo.PhysicalCoreCount);

        // Resizing to the core count pads missing slots with null and trims surplus ones, so index
        // core is always valid below.
        EnsureListSize(snapshot.CoreClocksMHz, coreCount);
        EnsureListSize(snapshot.CorePowersW, coreCount);
        EnsureListSize(snapshot.CoreTemperaturesC, coreCount);
        EnsureListSize(snapshot.CoreVidsV, coreCount);

        for (int core = 0; core < coreCount; core++)
        {
            if (_ryzenAdj.TryGetCoreClock(core, out float clock) &&
                IsReasonableClock(clock))
            {
                snapshot.CoreClocksMHz[core] ??= clock;
            }

            if (_ryzenAdj.TryGetCorePower(core, out float power) &&
                IsReasonableCorePower(power))
            {
                snapshot.CorePowersW[core] ??= power;
            }

            if (_ryzenAdj.TryGetCoreTemperature(
                    core,
                    out float temperature) &&
                IsReasonableTemperature(temperature))
            {
                snapshot.CoreTemperaturesC[core] ??=
                    temperature;
            }

            if (_ryzenAdj.TryGetCoreVoltage(
                    core,
                    out float voltage) &&
                IsReasonableVoltage(voltage))
            {
                snapshot.CoreVidsV[core] ??= voltage;
            }
        }

        UpdateCoreAggregates(snapshot);

        // Only used when neither SVI telemetry nor an earlier source set the core voltage; it
        // averages the non-null per-core voltages.
        if (snapshot.CoreVoltageV == null)
        {
            float voltageSum = 0;
            int voltageCount = 0;

            foreach (float? voltage in
                     snapshot.CoreVidsV)
            {
                if (!voltage.HasValue)
                {
                    continue;
                }

                voltageSum += voltage.Value;
                voltageCount++;
            }

            if (voltageCount > 0)
            {
                snapshot.CoreVoltageV =
                    voltageSum / voltageCount;
            }
        }
    }

    /// <summary>
    /// Accepts finite amperes from 0 to 2000 inclusive.
    /// </summary>
    private static bool IsReasonableCurrent(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= 0 &&
            value <= 2000f;
    }

    /// <summary>
    /// Accepts finite percentages from 0 to 1000 inclusive, so readings well above a limit still
    /// pass.
    /// </summary>
    private static bool IsReasonablePercent(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= 0 &&
            value <= 1000f;
    }

    /// <summary>
    /// Bus clock comes only from ZenClockReader; a failed read leaves the field untouched.
    /// </summary>
    private void UpdateBusClock(AmdCpuSensorSnapshot snapshot)
    {
        if (_zenClockReader == null ||
            !_zenClockReader.IsAvailable)
        {
            return;
        }

        if (_zenClockReader.TryGetBusClockMHz(out float busClock))
        {
            snapshot.BusClockMHz ??= busClock;
        }
    }

    /// <summary>
    /// Reads the power-unit MSR once and derives joules per energy-counter unit from its energy
    /// field.
    /// </summary>
    private void InitializeEnergyUnit()
    {
        if (_msrReader == null || !_msrReader.IsAvailable)
        {
            return;
        }

        if (!_msrReader.TryRead(MSR_PWR_UNIT,
                out ulong powerUnit))
        {
            return;
        }

        // Bits 8 to 12 give a 5-bit exponent, 0 to 31.
        int energyUnitField =
            (int)((powerUnit >> 8) & 0x1F);

        // Example: a field of 16 gives 1 / 65536 J, about 15.3 microjoules per count.
        _energyUnitJ = 1.0 /
                       (1UL << energyUnitField);
    }

    /// <summary>
    /// Converts the package energy counter into watts by comparing it with the previous reading;
    /// the first successful call only stores a baseline.
    /// </summary>
    private void UpdatePackagePower(
        AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader == null ||
            !_msrReader.IsAvailable ||
            _cpuInfo == null ||
            _energyUnitJ <= 0)
        {
            return;
        }

        if (!_msrReader.TryRead(MSR_PACKAGE_ENERGY_STATUS,
                out ulong currentEnergy))
        {
            return;
        }

        // Milliseconds since system start; being monotonic, it keeps the interval independent of
        // wall-clock changes.
        long now = Environment.TickCount64;

        if (_previousPackageTimestamp != 0)
        {
            long elapsedMs =
                now - _previousPackageTimestamp;

            if (elapsedMs > 0)
            {
                bool is64Bit =
                    Uses64BitEnergyCounter(
                        _cpuInfo.Family,
                        _cpuInfo.Model);

                // Example: 6,553,600 counts at 1/65536 J is 100 J; over 1000 ms that is 100 W.
                ulong energyDelta =
                    GetEnergyCounterDelta(
                        currentEnergy,
                        _previousPackageEnergy,
                        is64Bit);

                double estimatedEnergy =
                    energyDelta * _energyUnitJ;

                double elapsedSeconds =
                    elapsedMs / 1000.0;

                double watts =
                    estimatedEnergy / elapsedSeconds;

                // Implausible results are not stored, but the baseline below is still advanced, so
                // the next interval starts fresh.
                if (IsReasonablePower(watts))
                {
                    snapshot.PackagePowerW ??=
                        (float)watts;
                }
            }
        }

        _previousPackageEnergy = currentEnergy;
        _previousPackageTimestamp = now;
    }

    /// <summary>
    /// Reads MSR counters once per physical core by choosing the primary logical processor of each
    /// core. Slots for cores without a primary thread keep whatever value they already had.
    /// </summary>
    private void UpdatePerCoreData(AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader == null ||
            !_msrReader.IsAvailable ||
            _topology == null)
        {
            return;
        }

        int coreCount =
            Math.Max(1, _topology.PhysicalCoreCount);

        EnsureListSize(
            snapshot.CoreClocksMHz,
            coreCount);

        EnsureListSize(
            snapshot.CoreEffectiveClocksMHz,
            coreCount);

        EnsureListSize(
            snapshot.CorePowersW,
            coreCount);

        EnsureListSize(
            snapshot.CoreVidsV,
            coreCount);

        foreach (AmdLogicalProcessorInfo lp in
                 _topology.LogicalProcessors)
        {
            // Secondary threads are skipped because they share the core's counters; reading them
            // again would only overwrite the same slot.
            if (!lp.IsPrimaryThreadInCore)
            {
                continue;
            }

            int coreId = lp.CoreId;

            // Cores whose id falls outside the list range are ignored rather than growing the
            // lists.
            if (coreId < 0 || coreId >= coreCount)
            {
                continue;
            }

            ReadCoreCounters(
                lp.LogicalProcessorIndex,
                coreId,
                snapshot);
        }
    }

    /// <summary>
    /// Reads APERF, MPERF, hardware P-state and core energy on one logical processor, decodes clock
    /// and VID from the P-state, and turns APERF and energy deltas into effective clock and core
    /// power. Unlike the RyzenAdj path, values are assigned directly and replace existing slot
    /// contents.
    /// </summary>
    private void ReadCoreCounters(
        int logicalProcessor,
        int coreId,
        AmdCpuSensorSnapshot snapshot)
    {
        if (_msrReader == null || _cpuInfo == null)
        {
            return;
        }

        // Locals are captured by the lambda below and hold zero when the matching read fails.
        ulong aperf = 0;
        ulong mperf = 0;
        ulong hwPstate = 0;
        ulong coreEnergy = 0;

        bool aperfOk = false;
        bool mperfOk = false;
        bool pstateOk = false;
        bool energyOk = false;

        // The reads run inside the delegate handed to TryRunOnLogicalProcessor, so the counters
        // belong to that processor; if it cannot run there, nothing is stored and the previous
        // sample stays.
        bool executed =
            ThreadAffinityHelper.TryRunOnLogicalProcessor(
                logicalProcessor,
                () =>
                {
                    aperfOk =
                        _msrReader.TryRead(
                            MSR_APERF,
                            out aperf);

                    mperfOk =
                        _msrReader.TryRead(
                            MSR_MPERF,
                            out mperf);

                    pstateOk =
                        _msrReader.TryRead(
                            MSR_HW_PSTATE_STATUS,
                            out hwPstate);

                    energyOk =
                        _msrReader.TryRead(
                            MSR_CORE_ENERGY_STATUS,
                            out coreEnergy);
                });

        if (!executed)
        {
            return;
        }

        if (pstateOk)
        {
            float? clock =
                DecodeZenClockMHz(
                    hwPstate,
                    _cpuInfo.Family,
                    _cpuInfo.Model);

            if (clock != null)
            {
                snapshot.CoreClocksMHz[coreId] =
                    clock.Value;
            }

            // Bits 14 to 21 of the P-state status hold the VID, decoded with the same linear
            // formula as the SVI telemetry.
            uint vid =
                (uint)((hwPstate >> 14) & 0xFF);

            float? voltage = DecodeCoreVid(vid);

            if (voltage != null)
            {
                snapshot.CoreVidsV[coreId] =
                    voltage.Value;
            }
        }

        // Timestamps here are DateTime ticks of 100 ns, separate from the TickCount64 clock used
        // for package power.
        long timestamp =
            DateTime.UtcNow.Ticks;

        if (_previousCoreSamples.TryGetValue(
                coreId,
                out CoreCounterSample previous))
        {
            double elapsedSeconds =
                TimeSpan.FromTicks(
                    timestamp - previous.Timestamp)
                    .TotalSeconds;

            if (elapsedSeconds > 0)
            {
                if (aperfOk)
                {
                    // Unsigned subtraction; a counter that went backwards wraps to a huge value
                    // that the upper bound below rejects.
                    ulong aperfDelta =
                        aperf - previous.Aperf;

                    // The 20,000,000,000 cap limits the delta to 20 billion cycles per interval.
                    if (aperfDelta > 0 &&
                        aperfDelta < 20000000000)
                    {
                        // Cycles divided by microseconds gives MHz; example: 3,600,000,000 cycles
                        // over 1 s is 3600 MHz.
                        double effectiveClock =
                            aperfDelta /
                            (elapsedSeconds * 1e6);

                        if (IsReasonableClock(
                                effectiveClock))
                        {
                            snapshot.CoreEffectiveClocksMHz[
                                    coreId] =
                                (float)effectiveClock;
                        }
                    }
                }

                // Same delta logic as the package counter, using the core energy MSR and its
                // per-core baseline.
                if (energyOk && _energyUnitJ > 0)
                {
                    bool is64Bit =
                        Uses64BitEnergyCounter(
                            _cpuInfo.Family,
                            _cpuInfo.Model);

                    ulong energyDelta =
                        GetEnergyCounterDelta(
                            coreEnergy,
                            previous.Energy,
                            is64Bit);

                    double watts =
                        energyDelta *
                        _energyUnitJ /
                        elapsedSeconds;

                    if (IsReasonableCorePower(watts))
                    {
                        snapshot.CorePowersW[coreId] =
                            (float)watts;
                    }
                }
            }
        }

        // The sample is replaced on every successful run, even when some reads failed, and then
        // holds zero for those counters.
        _previousCoreSamples[coreId] =
            new CoreCounterSample(
                aperf,
                mperf,
                coreEnergy,
                timestamp);

        // Aggregates are recomputed after every core, so they reflect all slots filled so far in
        // this or earlier updates.
        UpdateCoreAggregates(snapshot);
    }

    /// <summary>
    /// Tells whether the energy counters may be compared as full 64-bit values for the given family
    /// and model; all other models are treated as 32-bit and wrap-corrected.
    /// </summary>
    private static bool Uses64BitEnergyCounter(
        int family,
        int model)
    {
        if (family == 0x19)
        {
            return
                model is >= 0x10 and <= 0x1F ||
                model is >= 0x90 and <= 0x9F ||
                model is >= 0xA0 and <= 0xAF;
        }

        if (family == 0x1A)
        {
            return model is >= 0x00 and <= 0x1F;
        }

        return false;
    }

    /// <summary>
    /// Decodes the current core clock in MHz from hardware P-state status bits, or returns null for
    /// unknown families, unlisted 1Ah models, zero fields or a result outside 100 to 10000 MHz.
    /// </summary>
    private static float? DecodeZenClockMHz(
        ulong hwPstate,
        int family,
        int model)
    {
        double clock;

        switch (family)
        {
            case 0x17:
            case 0x19:
            {
                // For families 17h and 19h, the clock is FID / DID * 200; example: FID 144 and DID
                // 8 give 144 / 8 * 200 = 3600 MHz.
                uint currentFid = (uint)(hwPstate & 0xFF);
                uint currentDfsDid = (uint)((hwPstate >> 8) & 0x3F);

                if (currentFid == 0 || currentDfsDid == 0)
                {
                    return null;
                }

                clock = (double)currentFid /
                        currentDfsDid * 200.0;

                break;
            }

            // Family 1Ah uses a 12-bit frequency field in 5 MHz steps; example: 900 gives 4500
            // MHz.
            case 0x1A:
            {
                bool supported =
                    model is >= 0x00 and <= 0x0F ||
                    model is >= 0x10 and <= 0x1F ||
                    model is >= 0x20 and <= 0x2F ||
                    model is >= 0x40 and <= 0x4F ||
                    model is >= 0x60 and <= 0x63 ||
                    model is >= 0x68 and <= 0x6F;

                if (!supported)
                {
                    return null;
                }

                uint frequencyId =
                    (uint)(hwPstate & 0xFFF);

                if (frequencyId == 0)
                {
                    return null;
                }

                clock = frequencyId * 5.0;

                break;
            }

            default:
                return null;
        }

        if (!IsReasonableClock(clock))
        {
            return null;
        }

        return (float)clock;
    }

    /// <summary>
    /// Linear VID decoding: 1.55 V minus 6.25 mV per step; example: VID 64 gives 1.55 - 0.4 = 1.15
    /// V, and values below 0.1 V are rejected.
    /// </summary>
    private static float? DecodeCoreVid(uint vid)
    {
        float voltage =
            1.55f - 0.00625f * vid;

        if (!IsReasonableVoltage(voltage))
        {
            return null;
        }

        return voltage;
    }

    /// <summary>
    /// Recomputes package-level core figures from the per-core lists: summed core power, mean VID
    /// and mean effective clock. Null slots are skipped, and a field is left unchanged when no slot
    /// has a value.
    /// </summary>
    private static void UpdateCoreAggregates(
        AmdCpuSensorSnapshot snapshot)
    {
        float powerSum = 0;
        int powerCount = 0;

        foreach (float? power in snapshot.CorePowersW)
        {
            if (!power.HasValue)
            {
                continue;
            }

            powerSum += power.Value;
            powerCount++;
        }

        if (powerCount > 0)
        {
            snapshot.CorePowerW = powerSum;
        }

        float vidSum = 0;
        int vidCount = 0;

        foreach (float? vid in snapshot.CoreVidsV)
        {
            if (!vid.HasValue)
            {
                continue;
            }

            vidSum += vid.Value;
            vidCount++;
        }

        if (vidCount > 0)
        {
            snapshot.CoreVidV = vidSum / vidCount;
        }

        float clockSum = 0;
        int clockCount = 0;

        foreach (float? clock in
                 snapshot.CoreEffectiveClocksMHz)
        {
            if (!clock.HasValue)
            {
                continue;
            }

            clockSum += clock.Value;
            clockCount++;
        }

        if (clockCount > 0)
        {
            snapshot.EffectiveClockMHz =
                clockSum / clockCount;
        }
    }

    /// <summary>
    /// Per-core power accepts finite watts from 0 to 500 inclusive, tighter than the 2000 W package
    /// bound.
    /// </summary>
    private static bool IsReasonableCorePower(double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 0 &&
            value <= 500;
    }

    /// <summary>
    /// SMN temperatures need a register map for the exact family and model; without one, neither
    /// Tctl nor CCD temperatures are read.
    /// </summary>
    private void UpdateSmnSensors(AmdCpuSensorSnapshot snapshot)
    {
        if (_smnAccess == null ||
            !_smnAccess.IsAvailable ||
            _cpuInfo == null)
        {
            return;
        }

        if (!ZenSmnRegisterMap.TryGet(
                _cpuInfo.Family,
                _cpuInfo.Model,
                out ZenSmnRegisterMap? map) ||
            map == null)
        {
            return;
        }

        UpdateTctlTdie(snapshot, map);
        UpdateCcdTemperatures(snapshot, map);
    }

    /// <summary>
    /// Reads Tctl from the mapped SMN register and derives Tdie and package temperature from it.
    /// </summary>
    private void UpdateTctlTdie(
        AmdCpuSensorSnapshot snapshot,
        ZenSmnRegisterMap map)
    {
        if (_smnAccess == null ||
            _cpuInfo == null ||
            map.TctlRegister == null)
        {
            return;
        }

        if (!_smnAccess.TryRead(
                map.TctlRegister.Value,
                out uint raw))
        {
            return;
        }

        // All-zero and all-ones words are treated as a failed read rather than as a temperature.
        if (raw == 0 || raw == 0xFFFFFFFF)
        {
            return;
        }

        // Bits 21 to 31 hold the temperature in 1/8 °C steps; example: 400 gives 400 * 0.125 = 50
        // °C.
        uint rawTemp = (raw >> 21) & 0x7FF;

        if (rawTemp == 0)
        {
            return;
        }

        float tctl = rawTemp * 0.125f;

        if (!IsReasonableTemperature(tctl))
        {
            return;
        }

        float? tdie = GetTdieTemperature(
            tctl,
            _cpuInfo.Name);

        // TctlTemperatureC is treated as raw Tctl.
        snapshot.TctlTemperatureC ??= tctl;

        if (tdie.HasValue &&
            IsReasonableTemperature(tdie.Value))
        {
            snapshot.TdieTemperatureC ??= tdie.Value;
        }

        snapshot.PackageTemperatureC ??=
            tdie ?? tctl;
    }

    /// <summary>
    /// Returns how far an energy counter advanced. In 32-bit mode only the low halves are compared
    /// and the unchecked subtraction absorbs one wrap; example: from 0xFFFFFF00 to 0x100 gives
    /// 0x200, 512 counts.
    /// </summary>
    private static ulong GetEnergyCounterDelta(
        ulong current,
        ulong previous,
        bool is64Bit)
    {
        if (is64Bit)
        {
            return current - previous;
        }

        uint current32 =
            (uint)(current & 0xFFFFFFFF);

        uint previous32 =
            (uint)(previous & 0xFFFFFFFF);

        return unchecked(current32 - previous32);
    }

    /// <summary>
    /// Applies a fixed Tctl-to-Tdie offset chosen by substrings of the processor name: 20 °C for
    /// 1600X, 1700X and 1800X, 27 °C for the listed Threadripper series, 10 °C for 2700X, none
    /// otherwise. The checks run in this order, and the first match wins.
    /// </summary>
    private static float? GetTdieTemperature(
        float tctl,
        string cpuName)
    {
        // Without a usable name no offset is applied and Tdie equals Tctl.
        if (string.IsNullOrWhiteSpace(cpuName))
        {
            return tctl;
        }

        if (cpuName.Contains(
                "1600X",
                StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains(
                "1700X",
                StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains(
                "1800X",
                StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 20.0f;
        }

        if (cpuName.Contains(
                "Threadripper 19",
                StringComparison.OrdinalIgnoreCase) ||
            cpuName.Contains(
                "Threadripper 29",
                StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 27.0f;
        }

        if (cpuName.Contains(
                "2700X",
                StringComparison.OrdinalIgnoreCase))
        {
            return tctl - 10.0f;
        }

        return tctl;
    }

    /// <summary>
    /// Reads every CCD temperature register in the map, keeping one entry per register with null
    /// for failed or invalid readings, so list positions match the map order. It then replaces the
    /// snapshot list and recomputes the average and maximum.
    /// </summary>
    private void UpdateCcdTemperatures(
        AmdCpuSensorSnapshot snapshot,
        ZenSmnRegisterMap map)
    {
        if (_smnAccess == null ||
            !_smnAccess.IsAvailable ||
            map.CcdTemperatureRegisters.Count == 0)
        {
            return;
        }

        List<float?> latest = new();

        foreach (uint register in
                 map.CcdTemperatureRegisters)
        {
            if (!_smnAccess.TryRead(
                    register,
                    out uint raw))
            {
                latest.Add(null);
                continue;
            }

            if (raw == 0 || raw == 0xFFFFFFFF)
            {
                latest.Add(null);
                continue;
            }

            // The valid-bit check applies only when the map asks for it and supplies a non-zero
            // mask.
            if (map.CcdRequiresValidBit &&
                map.CcdValidMask != 0 &&
                (raw & map.CcdValidMask) == 0)
            {
                latest.Add(null);
                continue;
            }

            uint rawTemp = raw & 0xFFF;

            if (rawTemp == 0)
            {
                latest.Add(null);
                continue;
            }

            // The low 12 bits count 1/8 °C with a 305 °C offset; example: 2800 gives 2800 * 0.125
            // - 305 = 45 °C.
            float temperature =
                ((rawTemp * 125.0f) -
                 305000.0f) / 1000.0f;

            if (!IsReasonableCcdTemperature(temperature))
            {
                latest.Add(null);
                continue;
            }

            latest.Add(temperature);
        }

        // The list is replaced as a whole rather than edited in place.
        _latestCcdTemperatures = latest;

        // Unlike most fields, the CCD list is always rebuilt from this reading, discarding earlier
        // contents.
        snapshot.CcdTemperaturesC.Clear();

        float sum = 0;
        // Starts below any real reading so the first valid temperature becomes the maximum.
        float max = float.MinValue;
        int valid = 0;

        foreach (float? temp in latest)
        {
            snapshot.CcdTemperaturesC.Add(temp);

            if (!temp.HasValue)
            {
                continue;
            }

            sum += temp.Value;

            if (temp.Value > max)
            {
                max = temp.Value;
            }

            valid++;
        }

        // When no CCD gave a valid reading, average and maximum are reset to null instead of
        // keeping older values.
        if (valid > 0)
        {
            snapshot.CcdAverageTemperatureC =
                sum / valid;

            snapshot.CcdMaxTemperatureC = max;
        }
        else
        {
            snapshot.CcdAverageTemperatureC = null;
            snapshot.CcdMaxTemperatureC = null;
        }
    }

    /// <summary>
    /// Reads core and SoC voltages from SVI telemetry registers for a few known family and model
    /// combinations. The telemetry offsets from SMN_SVI_BASE differ per model, and a control word
    /// at offset 0x8 decides which readings are used.
    /// </summary>
    private void UpdateSviVoltages(
        AmdCpuSensorSnapshot snapshot)
    {
        if (_smnAccess == null ||
            !_smnAccess.IsAvailable ||
            _cpuInfo == null)
        {
            return;
        }

        bool supported;
        uint coreTelemetry;
        uint socTelemetry;

        // Offsets for core and SoC telemetry swap between model ranges, so each supported model
        // sets both addresses explicitly.
        if (_cpuInfo.Family == 0x17)
        {
            int model = _cpuInfo.Model;

            if (model is >= 0x00 and <= 0x1F)
            {
                supported = true;
                coreTelemetry = SMN_SVI_BASE + 0xC;
                socTelemetry = SMN_SVI_BASE + 0x10;
            }
            else if (model == 0x31)
            {
                supported = true;
                coreTelemetry = SMN_SVI_BASE + 0x14;
                socTelemetry = SMN_SVI_BASE + 0x10;
            }
            else if (model is >= 0x70 and <= 0x7F)
            {
                supported = true;
                coreTelemetry = SMN_SVI_BASE + 0x10;
                socTelemetry = SMN_SVI_BASE + 0xC;
            }
            else
            {
                supported = false;
                coreTelemetry = 0;
                socTelemetry = 0;
            }
        }
        else if (_cpuInfo.Family == 0x19 &&
                 _cpuInfo.Model == 0x21)
        {
            supported = true;
            coreTelemetry = SMN_SVI_BASE + 0x10;
            socTelemetry = SMN_SVI_BASE + 0xC;
        }
        else
        {
            supported = false;
            coreTelemetry = 0;
            socTelemetry = 0;
        }

        if (!supported)
        {
            return;
        }

        // Without the control word neither voltage is trusted, so a failed read ends the method.
        if (!_smnAccess.TryRead(
                SMN_SVI_BASE + 0x8,
                out uint ctrl))
        {
            return;
        }

        bool coreRead =
            _smnAccess.TryRead(
                coreTelemetry,
                out uint coreRaw);

        bool socRead =
            _smnAccess.TryRead(
                socTelemetry,
                out uint socRaw);

        // A cleared bit 0 marks core telemetry as usable and a cleared bit 1 marks SoC telemetry.
        bool coreValid = (ctrl & 0x01) == 0;
        bool socValid = (ctrl & 0x02) == 0;

        if (coreValid && coreRead)
        {
            float? coreVoltage =
                DecodeSviVoltage(coreRaw);

            if (coreVoltage.HasValue)
            {
                snapshot.CoreVoltageV ??=
                    coreVoltage.Value;
            }
        }

        // On these family and model combinations the SoC reading is used even when its control bit
        // is set.
        bool amd19Svi3Platform =
            (_cpuInfo.Family == 0x17 &&
             (_cpuInfo.Model == 0x11 ||
              _cpuInfo.Model == 0x31 ||
              _cpuInfo.Model is >= 0x70 and <= 0x7F)) ||
            (_cpuInfo.Family == 0x19 &&
             _cpuInfo.Model == 0x21);

        if ((socValid || amd19Svi3Platform) && socRead)
        {
            float? socVoltage =
                DecodeSviVoltage(socRaw);

            if (socVoltage.HasValue)
            {
                snapshot.SocVoltageV ??=
                    socVoltage.Value;
            }
        }
    }

    /// <summary>
    /// Extracts the VID from bits 16 to 23 and converts it with the linear formula; VIDs from 0xF8
    /// up return null.
    /// </summary>
    private static float? DecodeSviVoltage(
        uint telemetry)
    {
        uint vid = (telemetry >> 16) & 0xFF;

        if (vid >= 0xF8)
        {
            return null;
        }

        float voltage =
            1.55f - 0.00625f * vid;

        if (!IsReasonableVoltage(voltage))
        {
            return null;
        }

        return voltage;
    }

    /// <summary>
    /// Accepts finite volts from 0.1 to 2.0 inclusive; used for VID, SVI and RyzenAdj voltages
    /// alike.
    /// </summary>
    private static bool IsReasonableVoltage(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= 0.1f &&
            value <= 2.0f;
    }

    /// <summary>
    /// Accepts -50 °C to 150 °C inclusive; CCD readings use the stricter open range below.
    /// </summary>
    private static bool IsReasonableTemperature(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value >= -50.0f &&
            value <= 150.0f;
    }

    /// <summary>
    /// Bounds are exclusive, so exactly 125 °C is rejected here while the general check would
    /// accept it.
    /// </summary>
    private static bool IsReasonableCcdTemperature(float value)
    {
        return
            !float.IsNaN(value) &&
            !float.IsInfinity(value) &&
            value > -50.0f &&
            value < 125.0f;
    }

    private static bool IsSupportedFamily(int family)
    {
        return family is 0x17 or 0x19 or 0x1A;
    }

    /// <summary>
    /// Accepts finite watts from 0 to 2000 inclusive; used for package, SoC and PPT values.
    /// </summary>
    private static bool IsReasonablePower(double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 0 &&
            value <= 2000;
    }

    /// <summary>
    /// Accepts 100 to 10000 MHz, applied to decoded, effective and RyzenAdj clocks.
    /// </summary>
    private static bool IsReasonableClock(double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 100 &&
            value <= 10000;
    }

    /// <summary>
    /// Pads with null or trims from the end until the list has exactly size entries; existing
    /// values at lower indices are kept.
    /// </summary>
    private static void EnsureListSize(
        List<float?> list,
        int size)
    {
        while (list.Count < size)
        {
            list.Add(null);
        }

        if (list.Count > size)
        {
            list.RemoveRange(
                size,
                list.Count - size);
        }
    }

    /// <summary>
    /// Each backend is disposed in its own try block so a failure in one still lets the others be
    /// released.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _msrAccess?.Dispose();
        }
        catch
        {
        }

        try
        {
            _smnAccess?.Dispose();
        }
        catch
        {
        }

        try
        {
            _ryzenAdj?.Dispose();
        }
        catch
        {
        }

        // Clearing every reference and IsAvailable makes Update a no-op until Initialize runs
        // again.
        _msrAccess = null;
        _msrReader = null;
        _smnAccess = null;
        _ryzenAdj = null;
        _zenClockReader = null;
        _cpuInfo = null;
        _topology = null;
        IsAvailable = false;
    }

    /// <summary>
    /// One per-core reading with its DateTime tick timestamp, compared with the next reading to
    /// form deltas.
    /// </summary>
    private readonly record struct CoreCounterSample(
        ulong Aperf,
        ulong Mperf,
        ulong Energy,
        long Timestamp);
}
