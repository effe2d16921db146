using System.Buffers.Binary;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public static class SmuTableRegistry
{
    private const string UnknownParserId = "unknown";
    private const string Family19hParserId = "family19h";

    private static readonly Dictionary<string, SmuTableLayout> Family19hLayouts = new()
    {
        ["0x380804"] = new SmuTableLayout(CpuVoltage: 41, FirstCoreClock: 249, FirstEffectiveClock: 265, CoreCount: 16, SizeBytes: 2212),
        ["0x380805"] = new SmuTableLayout(CpuVoltage: 40, FirstCoreClock: 252, FirstEffectiveClock: 268, CoreCount: 16, SizeBytes: 2288),
        ["0x380904"] = new SmuTableLayout(CpuVoltage: 40, FirstCoreClock: 209, FirstEffectiveClock: 217, CoreCount: 8, SizeBytes: 1444),
    };

    /// <summary>
    /// Only the Family 19h table versions above are known; every other table is described by
    /// CreateUnknown.
    /// </summary>
    public static bool TryFind(int family, int model, string version, out SmuTableDescriptor descriptor)
    {
        if (family == 0x19 && Family19hLayouts.TryGetValue(version, out SmuTableLayout? layout))
        {
            descriptor = new SmuTableDescriptor(family, model, version, Family19hParserId, layout.SizeBytes, layout);
            return true;
        }

        descriptor = null!;
        return false;
    }

    public static SmuTableDescriptor CreateUnknown(int family, int model, string version, int sizeBytes)
    {
        return new SmuTableDescriptor(family, model, version, UnknownParserId, sizeBytes);
    }
}

public sealed record SmuTableDescriptor(
    int Family,
    int Model,
    string Version,
    string ParserId,
    int ExpectedSizeBytes,
    SmuTableLayout? Layout = null);

/// <summary>
/// Where a PM table version keeps the values that move between versions; element i is the
/// little-endian 32-bit float at byte 4 × i. PPT, TDC, THM and EDC (limit, value), the VDDCR
/// powers, the CPU current and the SoC voltage and current sit at the same elements in all of them.
/// </summary>
public sealed record SmuTableLayout(int CpuVoltage, int FirstCoreClock, int FirstEffectiveClock, int CoreCount, int SizeBytes)
{
    /// <summary>
    /// Invalid, with no values, when fewer than SizeBytes bytes were read.
    /// </summary>
    public SmuMetrics Parse(byte[] table, int length)
    {
        if (length < SizeBytes)
        {
            return new SmuMetrics();
        }

        float At(int element) => BinaryPrimitives.ReadSingleLittleEndian(table.AsSpan(4 * element));
        float[] clocksGHz = Enumerable.Range(FirstCoreClock, CoreCount).Select(At).Where(clock => clock > 0).ToArray();
        float[] effectiveClocksGHz = Enumerable.Range(FirstEffectiveClock, CoreCount).Select(At).Where(clock => clock > 0).ToArray();

        return new SmuMetrics
        {
            IsValid = true,
            PptLimitW = At(0),
            PptCurrentW = At(1),
            PptPercent = Percent(At(1), At(0)),
            TdcLimitA = At(2),
            TdcCurrentA = At(3),
            TdcPercent = Percent(At(3), At(2)),
            ThermalLimitC = At(4),
            ThermalLimitPercent = Percent(At(5), At(4)),
            EdcLimitA = At(8),
            EdcCurrentA = At(9),
            EdcPercent = Percent(At(9), At(8)),
            CpuPowerW = At(24),
            SocPowerW = At(25),
            CpuVoltageV = At(CpuVoltage),
            CpuCurrentA = At(42),
            SocVoltageV = At(45),
            SocCurrentA = At(46),
            PeakClockMHz = clocksGHz.Length > 0 ? clocksGHz.Max() * 1000 : null,
            AverageCoreClockMHz = clocksGHz.Length > 0 ? clocksGHz.Average() * 1000 : null,
            AverageEffectiveClockMHz = effectiveClocksGHz.Length > 0 ? effectiveClocksGHz.Average() * 1000 : null,
        };
    }

    private static float? Percent(float value, float limit) => limit > 0 ? value / limit * 100 : null;
}
