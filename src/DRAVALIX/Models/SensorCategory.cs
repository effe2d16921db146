/*
 * Seven sensor groups, from PresentMon frame data through Storage.
 */
namespace DRAVALIX.Models;

public enum SensorCategory
{
    PresentMon,
    Cpu,
    Gpu,
    Memory,
    Cooling,
    Motherboard,
    Storage
}
