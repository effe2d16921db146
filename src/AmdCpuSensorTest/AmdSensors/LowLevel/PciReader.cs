/*
 * Forwards PCI configuration reads to WinRing0PciAccess; PciDeviceEnumerator reads register 0
 * through it to match AMD's vendor ID.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public sealed class PciReader
{
    private readonly WinRing0PciAccess _access;

    public PciReader(WinRing0PciAccess access)
    {
        _access = access;
    }

    public bool TryReadDword(uint bus, uint device, uint function, uint register, out uint value)
    {
        return _access.TryReadPciConfigDword(bus, device, function, register, out value);
    }
}
