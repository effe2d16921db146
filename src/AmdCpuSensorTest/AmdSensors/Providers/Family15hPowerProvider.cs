/*
 * Estimates package power on AMD Family 15h/16h processors from each compute unit's power
 * accumulator MSR and a timestamp MSR. Initialize checks vendor and family, reads CPUID for the
 * support flag and sample ratio, opens the MSR backend and caches the accumulator maximum, setting
 * IsAvailable only if every step succeeds. Update then reads both registers twice, about 10 ms
 * apart, on one primary thread per compute unit, turns each unit's deltas into a rate and writes
 * the sum into the snapshot. Failures become entries in Errors instead of exceptions, and Dispose
 * releases the backend and clears state.
 */
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class Family15hPowerProvider : IAmdSensorProvider
{
    /// <summary>
    /// The maximum register is read once in Initialize and serves as the wrap point when the
    /// accumulator counts past it between two samples.
    /// </summary>
    private const uint MSR_CU_PWR_ACCUMULATOR = 0xC001_007Au;
    private const uint MSR_CU_MAX_PWR_ACCUMULATOR = 0xC001_007Bu;
    private const uint MSR_PTSC = 0xC001_0280u;

    /// <summary>
    /// Cleared only at the start of Initialize, so messages from repeated Update failures pile up
    /// until the next Initialize.
    /// </summary>
    private readonly List<string> _errors = new();

    private AmdCpuInfo? _cpuInfo;
    private AmdCpuTopology? _topology;
    private PawnIoMsrAccess? _msrAccess;
    private MsrReader? _msrReader;

    /// <summary>
    /// Taken straight from CPUID ECX; zero makes MeasurePackagePower return null on every call.
    /// </summary>
    private uint _powerSampleRatio;
    private ulong _maxAccumulator;
    private bool _accumulatedPowerSupported;

    public string Name => "AMD Family 15h/16h Accumulated Power";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        // Resets all state and releases the MSR backend first, so a repeated Initialize never keeps
        // availability, readings or an open handle from an earlier call.
        _errors.Clear();
        Dispose();
        _powerSampleRatio = 0;
        _maxAccumulator = 0;
        _accumulatedPowerSupported = false;

        // Each early return below adds one error and leaves IsAvailable false, as Dispose set it.
        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (cpuInfo.Family != 0x15 && cpuInfo.Family != 0x16)
        {
            _errors.Add($"AMD Family {cpuInfo.Family:X}h does not use this provider.");
            return;
        }

        try
        {
            // These are assigned before the support checks, so they can stay set when
            // initialization fails; Update tests IsAvailable first, so it still does nothing.
            _cpuInfo = cpuInfo;
            _topology = AmdCpuTopology.Detect(cpuInfo);

            DetectAccumulatedPowerSupport();

            if (!_accumulatedPowerSupported)
            {
                _errors.Add("CPUID does not report accumulated power support.");
                return;
            }

            _msrAccess = new PawnIoMsrAccess(cpuInfo);
            _msrReader = new MsrReader(_msrAccess);

            if (!_msrReader.IsAvailable)
            {
                _errors.Add("MSR backend is unavailable.");
                return;
            }

            // A nonzero maximum is required because it is the wrap point in CalculateWrappedDelta.
            if (!_msrReader.TryRead(MSR_CU_MAX_PWR_ACCUMULATOR, out _maxAccumulator))
            {
                _errors.Add("Unable to read CU maximum power accumulator.");
                return;
            }

            if (_maxAccumulator == 0)
            {
                _errors.Add("CU maximum power accumulator returned zero.");
                return;
            }

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            // Exceptions from topology detection, backend creation or MSR reads end here;
            // IsAvailable stays false because it is set only after every check passes.
            _errors.Add("Family 15h power initialization failed: " + ex.Message);
        }
    }

    private void DetectAccumulatedPowerSupport()
    {
        const uint AmdExtendedPowerManagementFunction = 0x8000_0007u;

        // If the highest extended leaf is below 0x8000_0007, the flag and ratio keep their reset
        // values of false and 0, so Initialize reports no support.
        if (CpuIdReader.GetMaxExtendedFunction() < AmdExtendedPowerManagementFunction)
        {
            return;
        }

        // The leaf exceeds int.MaxValue, so the unchecked cast keeps its bit pattern as a negative
        // int.
        CpuIdReader.CpuIdResult result = CpuIdReader.Read(
            unchecked((int)AmdExtendedPowerManagementFunction),
            0);

        uint ecx = unchecked((uint)result.Ecx);
        uint edx = unchecked((uint)result.Edx);

        // CPUID Fn8000_0007_EDX[12] = accumulated-power support.
        _accumulatedPowerSupported = (edx & (1u << 12)) != 0;

        // CPUID Fn8000_0007_ECX = software power sample-time unit.
        _powerSampleRatio = ecx;
    }

    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable ||
            _cpuInfo is null ||
            _topology is null ||
            _msrReader is null)
        {
            return;
        }

        try
        {
            float? power = MeasurePackagePower();

            if (power.HasValue)
            {
                // The ??= keeps any power value already in the snapshot and fills it only when
                // empty.
                snapshot.PackagePowerW ??= power.Value;
            }
        }
        catch (Exception ex)
        {
            _errors.Add("Family 15h power update failed: " + ex.Message);
        }
    }

    private float? MeasurePackagePower()
    {
        if (_topology is null || _msrReader is null || _powerSampleRatio == 0)
        {
            return null;
        }

        // One active thread from each compute unit is enough.
        // Reading all SMT threads would double-count the same compute unit.
        List<AmdLogicalProcessorInfo> sampleThreads = GetPrimaryComputeUnitThreads();

        if (sampleThreads.Count == 0)
        {
            return null;
        }

        // Keyed by compute unit ID, so if two sampled threads report the same ID, the later
        // reading replaces the earlier one.
        Dictionary<int, PowerSample> first = new();

        foreach (AmdLogicalProcessorInfo processor in sampleThreads)
        {
            if (TryReadSample(processor.LogicalProcessorIndex, out PowerSample sample))
            {
                first[processor.ComputeUnitId] = sample;
            }
        }

        if (first.Count == 0)
        {
            return null;
        }

        // The pause lets the accumulator and timestamp advance between the two passes, so the
        // deltas below are not zero.
        Thread.Sleep(10);

        Dictionary<int, PowerSample> second = new();

        foreach (AmdLogicalProcessorInfo processor in sampleThreads)
        {
            if (TryReadSample(processor.LogicalProcessorIndex, out PowerSample sample))
            {
                second[processor.ComputeUnitId] = sample;
            }
        }

        if (second.Count == 0)
        {
            return null;
        }

        double totalWatts = 0.0;
        int validComputeUnits = 0;

        // Only compute units that produced a sample in both passes contribute; any missing from
        // the second pass are skipped.
        foreach (KeyValuePair<int, PowerSample> pair in first)
        {
            int computeUnitId = pair.Key;

            if (!second.TryGetValue(computeUnitId, out PowerSample later))
            {
                continue;
            }

            PowerSample earlier = pair.Value;

            ulong accumulatorDelta =
                CalculateWrappedDelta(
                    earlier.Accumulator,
                    later.Accumulator,
                    _maxAccumulator);

            ulong ptscDelta = later.Ptsc - earlier.Ptsc;

            // A zero timestamp delta would divide by zero in the rate below.
            if (ptscDelta == 0)
            {
                continue;
            }

            // Example: an accumulator delta of 2000, a ratio of 5 and a timestamp delta of 100000
            // give 2000 * 5 * 1000 / 100000 = 100.
            double computeUnitWatts =
                (double)accumulatorDelta *
                _powerSampleRatio *
                1000.0 /
                ptscDelta;

            if (double.IsNaN(computeUnitWatts) ||
                double.IsInfinity(computeUnitWatts))
            {
                continue;
            }

            if (computeUnitWatts < 0)
            {
                continue;
            }

            totalWatts += computeUnitWatts;
            validComputeUnits++;
        }

        if (validComputeUnits == 0)
        {
            return null;
        }

        // Continuing the example, 100 becomes 0.0001; a sum outside the range (0, 1000] is
        // discarded and yields null.
        double packageWatts = totalWatts / 1_000_000.0;

        if (packageWatts <= 0 || packageWatts > 1000.0)
        {
            return null;
        }

        return (float)packageWatts;
    }

    /// <summary>
    /// Keeps only threads flagged as primary in their compute unit, so each unit is sampled through
    /// a single thread.
    /// </summary>
    private List<AmdLogicalProcessorInfo> GetPrimaryComputeUnitThreads()
    {
        List<AmdLogicalProcessorInfo> result = new();

        if (_topology is null)
        {
            return result;
        }

        foreach (AmdLogicalProcessorInfo processor in _topology.LogicalProcessors)
        {
            if (processor.IsPrimaryThreadInComputeUnit)
            {
                result.Add(processor);
            }
        }

        return result;
    }

    private bool TryReadSample(
        int logicalProcessor,
        out PowerSample sample)
    {
        sample = default;

        if (_msrReader is null)
        {
            return false;
        }

        ulong accumulator = 0;
        ulong ptsc = 0;
        bool accumulatorSuccess = false;
        bool ptscSuccess = false;

        // Both reads run inside one delegate passed to ThreadAffinityHelper for the same logical
        // processor, and their results come back through the captured locals.
        bool affinitySuccess =
            ThreadAffinityHelper.TryRunOnLogicalProcessor(
                logicalProcessor,
                () =>
                {
                    accumulatorSuccess =
                        _msrReader.TryRead(MSR_CU_PWR_ACCUMULATOR, out accumulator);

                    ptscSuccess =
                        _msrReader.TryRead(MSR_PTSC, out ptsc);
                });

        // A sample counts only if the helper call and both reads succeeded; otherwise the default
        // sample is returned with false.
        if (!affinitySuccess || !accumulatorSuccess || !ptscSuccess)
        {
            return false;
        }

        sample = new PowerSample(
            logicalProcessor,
            accumulator,
            ptsc);

        return true;
    }

    /// <summary>
    /// Example with a maximum of 1000: a previous value of 900 and a current value of 100 give 1000
    /// - 900 + 100 = 200.
    /// </summary>
    private static ulong CalculateWrappedDelta(
        ulong previous,
        ulong current,
        ulong maximum)
    {
        if (current >= previous)
        {
            return current - previous;
        }

        return maximum - previous + current;
    }

    /// <summary>
    /// Called at the start of Initialize as well, and it can be called more than once because the
    /// backend field is nulled after disposal.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _msrAccess?.Dispose();
        }
        catch
        {
            // Ignore cleanup failures.
        }

        _msrAccess = null;
        _msrReader = null;
        _cpuInfo = null;
        _topology = null;
        IsAvailable = false;
    }

    /// <summary>
    /// Raw readings of the accumulator and timestamp taken together on one logical processor.
    /// </summary>
    private readonly record struct PowerSample(
        int LogicalProcessor,
        ulong Accumulator,
        ulong Ptsc);
}
