/*
 * Reads per-core temperatures and clocks on AMD Family 0Fh processors. Initialize checks vendor
 * and family, probes CPUID for thermal-sensor support, and opens the Family 0Fh module and an MSR
 * reader. Update then fills the snapshot's per-core temperature and clock lists, sized to the
 * physical core count with a minimum of one. A failed per-core read leaves that core's entry null,
 * and exceptions that escape are appended to Errors. Dispose releases the module and MSR access
 * and marks the provider unavailable, and Initialize calls it first so the provider can be
 * initialized again.
 */
using System;
using System.Collections.Generic;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.Providers;

public sealed class LegacyK8SensorProvider : IAmdSensorProvider
{
    /// <summary>
    /// MSR address that UpdateClocks reads on each core; only the low six bits of its EAX half are
    /// used.
    /// </summary>
    private const uint FIDVID_STATUS = 0xC0010042;

    private readonly List<string> _errors = new();
    private AmdCpuInfo? _cpuInfo;
    private AmdFamily0F? _pawnModule;
    private MsrReader? _msrReader;
    private PawnIoMsrAccess? _msrAccess;
    private bool _hasDigitalThermalSensor;

    public string Name => "Legacy AMD K8 / Family 0Fh";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Clears errors and availability and releases what an earlier call opened first, so a failed
    /// re-initialization leaves the provider unavailable. Non-AMD and non-0Fh processors stop here
    /// with one error and nothing opened.
    /// </summary>
    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();
        Dispose();
        _hasDigitalThermalSensor = false;

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (cpuInfo.Family != 0x0F)
        {
            _errors.Add(
                $"AMD Family {cpuInfo.Family:X}h is not Family 0Fh."
            );
            return;
        }

        // If a constructor below throws, IsAvailable stays false, but _cpuInfo and any objects
        // already created stay assigned until the next Dispose.
        try
        {
            _cpuInfo = cpuInfo;

            DetectThermalSensorSupport();

            _pawnModule = new AmdFamily0F();
            _msrAccess = new PawnIoMsrAccess(cpuInfo);
            _msrReader = new MsrReader(_msrAccess);

            IsAvailable = true;
        }
        catch (Exception ex)
        {
            _errors.Add(
                "Legacy K8 initialization failed: " +
                ex.Message
            );
        }
    }

    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable || _cpuInfo is null)
            return;

        // Temperatures are read before clocks, so an exception escaping UpdateTemperatures skips
        // the clock pass for this call. Each failure adds another entry to Errors until the next
        // Initialize.
        try
        {
            UpdateTemperatures(snapshot);
            UpdateClocks(snapshot);
        }
        catch (Exception ex)
        {
            _errors.Add(
                "Legacy K8 update failed: " +
                ex.Message
            );
        }
    }

    private void DetectThermalSensorSupport()
    {
        const uint extendedCpuIdBase =
            0x80000000u;

        const uint advancedPowerManagementLeaf =
            extendedCpuIdBase | 0x07;

        uint maxExtended =
            CpuIdReader.GetMaxExtendedFunction();

        // If the highest extended CPUID function is below 0x80000007, the processor cannot report
        // the bit and is treated as having no sensor; only EDX bit 0 of that leaf decides support.
        if (maxExtended < advancedPowerManagementLeaf)
        {
            _hasDigitalThermalSensor = false;
            return;
        }

        CpuIdReader.CpuIdResult result =
            CpuIdReader.Read(
                unchecked((int)advancedPowerManagementLeaf),
                0
            );

        uint edx =
            unchecked((uint)result.Edx);

        _hasDigitalThermalSensor =
            (edx & 0x00000001u) != 0;
    }

    private void UpdateTemperatures(AmdCpuSensorSnapshot snapshot)
    {
        if (!_hasDigitalThermalSensor ||
            _pawnModule is null ||
            _cpuInfo is null)
        {
            return;
        }

        // A core count of zero or less is raised to 1, so core 0 is always polled.
        int coreCount = Math.Max(
            1,
            _cpuInfo.PhysicalCoreCount
        );

        EnsureListSize(
            snapshot.CoreTemperaturesC,
            coreCount
        );

        float temperatureOffset =
            GetTemperatureOffset(
                _cpuInfo.Model
            );

        for (
            int coreIndex = 0;
            coreIndex < coreCount;
            coreIndex++
        )
        {
            try
            {
                ulong value =
                    _pawnModule.GetThermtrip(
                        0,
                        (uint)coreIndex
                    );

                // Bits 16..23 of the returned value hold the raw reading, 0..255 before the
                // offset; for example 0x00600000 gives 96, which with a -28 offset becomes 68 °C.
                int temperatureBits =
                    (int)((value >> 16) & 0xFF);

                float temperatureC =
                    temperatureBits +
                    temperatureOffset;

                // Results outside -50..150 °C become null. With offset -49 the raw range maps to
                // -49..206, so raw values above 199 are dropped.
                if (temperatureC < -50 ||
                    temperatureC > 150)
                {
                    snapshot.CoreTemperaturesC[
                        coreIndex] = null;

                    continue;
                }

                snapshot
                    .CoreTemperaturesC[coreIndex] =
                        temperatureC;
            }
            catch
            {
                // A failed read nulls only this core's entry, and the loop moves on to the next
                // core.
                snapshot
                    .CoreTemperaturesC[coreIndex] =
                        null;
            }
        }
    }

    private void UpdateClocks(
        AmdCpuSensorSnapshot snapshot
    )
    {
        if (_msrReader is null ||
            !_msrReader.IsAvailable ||
            _cpuInfo is null)
        {
            return;
        }

        int coreCount = Math.Max(
            1,
            _cpuInfo.PhysicalCoreCount
        );

        EnsureListSize(
            snapshot.CoreClocksMHz,
            coreCount
        );

        for (
            int coreIndex = 0;
            coreIndex < coreCount;
            coreIndex++
        )
        {
            uint eax = 0;
            uint edx = 0;
            bool read = false;

            // The read is pinned to the logical processor whose index equals the core index. eax,
            // edx and read are set inside the callback and are used only after the helper reports
            // success.
            bool ok =
                ThreadAffinityHelper.TryRunOnLogicalProcessor(
                    coreIndex,
                    () =>
                    {
                        read = _msrReader.TryRead(
                            FIDVID_STATUS,
                            out eax,
                            out edx
                        );
                    }
                );

            if (!ok || !read)
            {
                snapshot
                    .CoreClocksMHz[coreIndex] = null;

                continue;
            }

            // Takes CurrFID, bits 0..5 of EAX. FID 0 is a valid 800 MHz.
            int fid =
                (int)(eax & 0x3F);

            // The multiplier is (FID + 8) / 2. FID 10 gives 9x, so 1800 MHz; the six-bit maximum,
            // 63, gives 35.5x, so 7100 MHz.
            double multiplier =
                0.5 * (fid + 8);

            // A 200 MHz reference clock times the multiplier.
            snapshot
                .CoreClocksMHz[coreIndex] =
                    (float)(200 * multiplier);
        }
    }

    private static float GetTemperatureOffset(
        int model
    )
    {
        // The offset is -49 by default, or -28 for model 0x69 and above except 0xC1, 0x6C and
        // 0x7C. For example, model 0x6B gives -28, while models 0x6C and 0x4F give -49.
        float offset = -49f;

        if (model >= 0x69 &&
            model != 0xC1 &&
            model != 0x6C &&
            model != 0x7C)
        {
            offset += 21f;
        }

        return offset;
    }

    private static void EnsureListSize(
        List<float?> list,
        int size
    )
    {
        // Pads with nulls or trims the tail so the list has exactly size entries; for example, 6
        // entries with size 4 removes indexes 4 and 5 and keeps the front values.
        while (list.Count < size)
            list.Add(null);

        if (list.Count > size)
            list.RemoveRange(
                size,
                list.Count - size
            );
    }

    public void Dispose()
    {
        // Each release is wrapped separately, so a failure closing the module still lets MSR
        // access be disposed. Exceptions from either are swallowed.
        try
        {
            _pawnModule?.Close();
        }
        catch
        {
        }

        try
        {
            _msrAccess?.Dispose();
        }
        catch
        {
        }

        // Fields are cleared even if a release threw, so Update returns at once until Initialize
        // succeeds again.
        _pawnModule = null;
        _msrReader = null;
        _msrAccess = null;
        _cpuInfo = null;
        IsAvailable = false;
    }
}
