/* Stand-in for the ADLX hotspot bridge (FenroVio.ADLXBridge.dll), a device library over AMD's GPU
   driver: the GPU hotspot temperature in °C is the value of ADLX_STANDIN_HOTSPOT. Without it the
   call returns a non-zero status, as on a machine without an AMD GPU driver. */
#include <stdlib.h>

int FenroVioAdlxGetGpuHotspotTemperature(double *temperatureC)
{
    const char *text = getenv("ADLX_STANDIN_HOTSPOT");
    char *end;
    *temperatureC = 0;
    if (!text) return 1;
    *temperatureC = strtod(text, &end);
    return end == text || *end != '\0';
}
