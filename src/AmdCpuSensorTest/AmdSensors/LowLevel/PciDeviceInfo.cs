/*
 * Bus, device and function of a PCI device that PciDeviceEnumerator found.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public sealed record PciDeviceInfo(uint Bus, uint Device, uint Function);
