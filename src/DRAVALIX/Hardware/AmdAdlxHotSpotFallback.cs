/*
 * Reads the GPU hot-spot temperature through a native bridge library and reports failure through
 * the return value instead of throwing when the library or its export can't be loaded.
 */
using System.Runtime.InteropServices;

namespace DRAVALIX.Hardware;

internal static class AmdAdlxHotSpotFallback
{
    private const string Library = "FenroVio.ADLXBridge.dll";

    [DllImport(Library, EntryPoint = "FenroVioAdlxGetGpuHotspotTemperature", CallingConvention = CallingConvention.Cdecl)]
    private static extern int GetGpuHotspotTemperature(out double temperatureC);

    public static bool TryRead(out double hotSpot)
    {
        hotSpot = 0;

        // Only a missing library, a missing export or a wrong-architecture image is swallowed; any
        // other exception reaches the caller.
        try
        {
            var result = GetGpuHotspotTemperature(out var temperature);

            // Accepts only a zero status with a reading strictly between 0 and 220, so exactly 0
            // or 220 counts as no reading and hotSpot stays 0.
            if (result == 0 && temperature > 0 && temperature < 220)
            {
                hotSpot = temperature;
                return true;
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (BadImageFormatException)
        {
        }

        return false;
    }
}
