namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// The time-stamp counter runs at the P0 frequency, so the bus clock is the measured TSC
/// frequency divided by P0's multiplier of the 100 MHz reference.
/// </summary>
public sealed class ZenClockReader
{
    private const uint MSR_PSTATE_0 = 0xC0010064;

    private readonly AmdCpuInfo _cpuInfo;
    private readonly MsrReader _msrReader;

    public ZenClockReader(AmdCpuInfo cpuInfo, MsrReader msrReader)
    {
        _cpuInfo = cpuInfo;
        _msrReader = msrReader;
    }

    public bool IsAvailable => _msrReader.IsAvailable;

    public bool TryGetBusClockMHz(out float busClockMHz)
    {
        busClockMHz = 0;

        if (!_msrReader.TryRead(MSR_PSTATE_0, out ulong pstate))
        {
            return false;
        }

        double multiplier;

        if (_cpuInfo.Family == 0x1A)
        {
            // 12-bit frequency ID in 5 MHz steps.
            multiplier = (pstate & 0xFFF) * 5.0 / 100.0;
        }
        else
        {
            // FID / DID * 200 MHz.
            ulong did = (pstate >> 8) & 0x3F;
            multiplier = did == 0 ? 0 : (pstate & 0xFF) * 2.0 / did;
        }

        if (multiplier <= 0 || !TscClockReader.TryGetTscFrequencyMHz(out double tscMHz))
        {
            return false;
        }

        busClockMHz = (float)(tscMHz / multiplier);
        return true;
    }
}
