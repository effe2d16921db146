/*
 * Supplies power, current, voltage, thermal-limit and clock telemetry read from the SMU's PM table
 * on Family 17h, 19h and 1Ah processors. Setup takes two calls. Initialize checks the processor
 * and records it but leaves the provider unavailable. AttachSmuAccess then hands over a backend,
 * picks a table descriptor, and marks the provider available if the backend reports itself
 * available. Each Update reads the table into a buffer, parses it with the descriptor's layout,
 * and fills only snapshot fields that are still null. Dispose disposes the attached backend, and
 * Initialize also calls Dispose.
 */
using System;
using System.Collections.Generic;
using AmdCpuSensorTest.AmdSensors.LowLevel;

namespace AmdCpuSensorTest.AmdSensors.Providers;

/// <summary>
/// Provider for Ryzen SMU / PM Table telemetry.
/// </summary>
public sealed class RyzenSmuProvider : IAmdSensorProvider
{
    private readonly List<string> _errors = new();
    private AmdCpuInfo? _cpuInfo;
    private ISmuAccess? _smuAccess;
    /// <summary>
    /// Chosen on each successful AttachSmuAccess; it supplies the parser id, expected size and
    /// layout that TryReadMetrics uses.
    /// </summary>
    private SmuTableDescriptor? _tableDescriptor;

    public string Name => "AMD Ryzen SMU / PM Table";

    public bool IsAvailable { get; private set; }

    public IReadOnlyList<string> Errors => _errors;

    public void Initialize(AmdCpuInfo cpuInfo)
    {
        _errors.Clear();
        // Releases the SMU backend an earlier call was given before it is dropped.
        Dispose();

        if (!cpuInfo.IsAmd)
        {
            _errors.Add("Detected processor is not AMD.");
            return;
        }

        if (!IsSupportedFamily(cpuInfo.Family))
        {
            _errors.Add(
                $"AMD Family {cpuInfo.Family:X}h " +
                "is not supported by Ryzen SMU provider."
            );
            return;
        }

        _cpuInfo = cpuInfo;

        IsAvailable = false;
        // Initialize disposes any attached backend first, so AttachSmuAccess has to be called
        // again after every Initialize.
        _errors.Add("SMU backend is not attached.");
    }

    public void AttachSmuAccess(ISmuAccess smuAccess)
    {
        // Removes the placeholder error that Initialize added, if present; List.Remove drops only
        // the first match.
        _errors.Remove("SMU backend is not attached.");

        _smuAccess = smuAccess;

        // The backend is kept even when Initialize has not accepted a processor, but the provider
        // stays unavailable, and a later Initialize disposes that backend.
        if (_cpuInfo is null)
        {
            IsAvailable = false;
            return;
        }

        if (!_smuAccess.IsAvailable)
        {
            IsAvailable = false;
            _errors.Add(
                "SMU backend unavailable: " +
                _smuAccess.LastError
            );
            return;
        }

        DetectPmTable();
        IsAvailable = true;
    }

    private void DetectPmTable()
    {
        if (_cpuInfo is null ||
            _smuAccess is null ||
            !_smuAccess.IsAvailable)
        {
            return;
        }

        string tableVersion = string.Empty;
        int tableSize = 0;

        // Both version and size are queried before the lookup. A registry match on family, model
        // and version wins; otherwise an unknown descriptor records what was learned, using
        // Unknown and 0 for failed queries.
        bool hasVersion =
            _smuAccess.TryGetTableVersion(out tableVersion);

        bool hasSize =
            _smuAccess.TryGetTableSize(out tableSize);

        if (hasVersion &&
            SmuTableRegistry.TryFind(
                _cpuInfo.Family,
                _cpuInfo.Model,
                tableVersion,
                out SmuTableDescriptor descriptor))
        {
            _tableDescriptor = descriptor;
            return;
        }

        _tableDescriptor =
            SmuTableRegistry.CreateUnknown(
                _cpuInfo.Family,
                _cpuInfo.Model,
                hasVersion
                    ? tableVersion
                    : "Unknown",
                hasSize
                    ? tableSize
                    : 0
            );
    }

    public void Update(AmdCpuSensorSnapshot snapshot)
    {
        if (!IsAvailable ||
            _cpuInfo is null ||
            _smuAccess is null)
        {
            return;
        }

        try
        {
            SmuMetrics? metrics =
                TryReadMetrics();

            // Missing or invalid metrics end the call quietly, with no entry in Errors; only
            // exceptions are recorded.
            if (metrics is null ||
                !metrics.IsValid)
            {
                return;
            }

            ApplyMetrics(
                snapshot,
                metrics
            );
        }
        catch (Exception ex)
        {
            _errors.Add(
                "Ryzen SMU update failed: " +
                ex.Message
            );
        }
    }

    private SmuMetrics? TryReadMetrics()
    {
        if (_smuAccess is null ||
            _tableDescriptor is null)
        {
            return null;
        }

        // A descriptor whose parser id is "unknown" reads nothing, so Update leaves the snapshot
        // untouched.
        if (_tableDescriptor.ParserId == "unknown")
            return null;

        // A positive descriptor size wins; otherwise the backend's reported size is used, so
        // ExpectedSizeBytes 0 with a reported 2048 gives a 2048-byte buffer. Sizes of zero or
        // above 1 MiB (1048576 bytes) return null.
        int size =
            _tableDescriptor.ExpectedSizeBytes;

        if (size <= 0 &&
            !_smuAccess.TryGetTableSize(
                out size))
        {
            return null;
        }

        if (size <= 0 || size > 1024 * 1024)
            return null;

        byte[] buffer = new byte[size];

        bool ok =
            _smuAccess.TryReadPmTable(
                buffer,
                out int bytesRead
            );

        if (!ok)
            return null;

        // The parser receives the count of bytes the backend actually filled. A descriptor without
        // a Layout yields null.
        return _tableDescriptor.Layout?.Parse(
            buffer,
            bytesRead
        );
    }

    private static void ApplyMetrics(
        AmdCpuSensorSnapshot snapshot,
        SmuMetrics metrics
    )
    {
        // Every field uses ??=, so a value already in the snapshot is kept, and only empty fields
        // take the parsed metric.
        snapshot.PptPowerW ??=
            metrics.PptCurrentW;

        snapshot.PptLimitW ??=
            metrics.PptLimitW;

        snapshot.PptPercent ??=
            metrics.PptPercent;

        snapshot.TdcCurrentA ??=
            metrics.TdcCurrentA;

        snapshot.TdcLimitA ??=
            metrics.TdcLimitA;

        snapshot.TdcPercent ??=
            metrics.TdcPercent;

        snapshot.EdcCurrentA ??=
            metrics.EdcCurrentA;

        snapshot.EdcLimitA ??=
            metrics.EdcLimitA;

        snapshot.EdcPercent ??=
            metrics.EdcPercent;

        snapshot.CpuTelemetryPowerW ??=
            metrics.CpuPowerW;

        snapshot.SocTelemetryPowerW ??=
            metrics.SocPowerW;

        snapshot.CpuTelemetryVoltageV ??=
            metrics.CpuVoltageV;

        snapshot.SocTelemetryVoltageV ??=
            metrics.SocVoltageV;

        snapshot.CpuTelemetryCurrentA ??=
            metrics.CpuCurrentA;

        snapshot.SocTelemetryCurrentA ??=
            metrics.SocCurrentA;

        snapshot.ThermalLimitC ??=
            metrics.ThermalLimitC;

        snapshot.ThermalLimitPercent ??=
            metrics.ThermalLimitPercent;

        snapshot.PeakClockMHz ??=
            metrics.PeakClockMHz;

        snapshot.AverageCoreClockMHz ??=
            metrics.AverageCoreClockMHz;

        snapshot.AverageEffectiveClockMHz ??=
            metrics.AverageEffectiveClockMHz;
    }

    private static bool IsSupportedFamily(int family)
    {
        // Only families 17h, 19h and 1Ah pass, and Initialize rejects the rest before storing the
        // processor.
        return family switch
        {
            0x17 => true,
            0x19 => true,
            0x1A => true,
            _ => false
        };
    }

    public void Dispose()
    {
        // Disposing here makes the provider the owner of whatever was passed to AttachSmuAccess. A
        // failure is swallowed, and the fields are still cleared.
        try
        {
            _smuAccess?.Dispose();
        }
        catch
        {
        }

        _smuAccess = null;
        _cpuInfo = null;
        _tableDescriptor = null;
        IsAvailable = false;
    }
}
