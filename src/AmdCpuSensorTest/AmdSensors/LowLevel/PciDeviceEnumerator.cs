namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public sealed class PciDeviceEnumerator
{
    private const uint AmdVendorId = 0x1022;

    private readonly PciReader _reader;

    public PciDeviceEnumerator(PciReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Finds the first bus whose given device and function has AMD's vendor ID.
    /// </summary>
    public bool TryFindAmdDevice(uint device, uint function, out PciDeviceInfo info)
    {
        for (uint bus = 0; bus < 256; bus++)
        {
            if (_reader.TryReadDword(bus, device, function, 0, out uint id) && (id & 0xFFFF) == AmdVendorId)
            {
                info = new PciDeviceInfo(bus, device, function);
                return true;
            }
        }

        info = null!;
        return false;
    }
}
