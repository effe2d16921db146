using System.IO;
using LibreHardwareMonitor.PawnIo;

namespace DRAVALIX.Hardware;

/// <summary>
/// Reads the NVIDIA GPU hotspot through the PawnIO module; a missing driver or register means
/// false instead of an exception.
/// </summary>
internal static class NvidiaPawnIoHotSpotFallback
{
    public static bool TryRead(string gpuName, out double hotSpot)
    {
        hotSpot = 0;

        try
        {
            var module = new NvidiaGpu();

            try
            {
                var temperature = module.ReadHotSpotTemperature();

                // The same window as AmdAdlxHotSpotFallback: only readings between 0 and 220 °C.
                if (temperature > 0 && temperature < 220)
                {
                    hotSpot = temperature;
                    return true;
                }
            }
            finally
            {
                module.Close();
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (IOException)
        {
        }

        return false;
    }
}
