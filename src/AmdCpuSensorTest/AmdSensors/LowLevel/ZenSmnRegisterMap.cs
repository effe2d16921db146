namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// SMN addresses of the thermal registers per Zen family and model range.
/// </summary>
public sealed class ZenSmnRegisterMap
{
    private const uint TctlAddress = 0x00059800;

    // (family, first model, last model, first CCD register, CCD count); CCDs of a model range
    // that a part doesn't have read with their valid bit clear.
    private static readonly (int Family, int First, int Last, uint CcdBase, int CcdCount)[] ChipletRanges =
    {
        (0x17, 0x30, 0x3F, 0x00059954, 8),
        (0x17, 0x70, 0x7F, 0x00059954, 2),
        (0x19, 0x00, 0x0F, 0x00059954, 8),
        (0x19, 0x20, 0x2F, 0x00059954, 2),
        (0x19, 0x10, 0x1F, 0x00059B08, 12),
        (0x19, 0x60, 0x6F, 0x00059B08, 2),
        (0x1A, 0x00, 0x1F, 0x00059B08, 16),
        (0x1A, 0x40, 0x4F, 0x00059B08, 2)
    };

    public uint? TctlRegister { get; private init; }

    public IReadOnlyList<uint> CcdTemperatureRegisters { get; private init; } = Array.Empty<uint>();

    public bool CcdRequiresValidBit { get; private init; }

    public uint CcdValidMask { get; private init; }

    /// <summary>
    /// Every Family 17h, 19h and 1Ah part has Tctl; only chiplet parts have CCD registers.
    /// </summary>
    public static bool TryGet(int family, int model, out ZenSmnRegisterMap? map)
    {
        map = null;

        if (family is not (0x17 or 0x19 or 0x1A))
        {
            return false;
        }

        var range = ChipletRanges.FirstOrDefault(r => r.Family == family && model >= r.First && model <= r.Last);

        map = new ZenSmnRegisterMap
        {
            TctlRegister = TctlAddress,
            CcdTemperatureRegisters = Enumerable.Range(0, range.CcdCount)
                .Select(i => range.CcdBase + (uint)i * 4)
                .ToArray(),
            // Bit 11 marks a CCD reading as valid.
            CcdRequiresValidBit = true,
            CcdValidMask = 0x800
        };

        return true;
    }
}
