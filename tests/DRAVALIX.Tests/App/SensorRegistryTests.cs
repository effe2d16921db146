/*
 * Checks the registry of overlay sensors: which ones are offered after each hardware snapshot, how
 * PresentMon updates replace frame values, how styles round-trip through the saved settings
 * dictionary with fallbacks for values that can't be used, and what each of the three reset
 * methods restores. Get looks a definition up by Id and throws unless exactly one matches.
 */
using DRAVALIX.Hardware;
using DRAVALIX.Models;
using DRAVALIX.Services;
using Xunit;

namespace DRAVALIX.Tests.App;

public class SensorRegistryTests
{
    private static SensorDefinition Get(SensorRegistry registry, string id) => registry.Sensors.Single(s => s.Id == id);

    [Fact]
    public void Availability_FollowsTheLatestSnapshot_WhileFrameRatesKeepTheirSlots()
    {
        var registry = new SensorRegistry();
        // A blank CPU name and a NaN GPU load count as missing, while the four frame-rate entries
        // always come first.
        registry.UpdateHardware(new SensorSnapshot { CpuName = "  ", GpuName = "Radeon", CpuTemperature = 61, GpuLoad = float.NaN });

        var ids = registry.AvailableSensors.Select(s => s.Id).ToList();
        Assert.Equal(new[] { "Fps", "AverageFps", "OnePercentLow", "FrameTime", "CpuTemperature", "GpuName" }, ids);

        // An empty snapshot drops the temperature again, so availability follows only the latest
        // snapshot.
        registry.UpdateHardware(new SensorSnapshot());
        Assert.DoesNotContain(registry.AvailableSensors, s => s.Id == "CpuTemperature");

        registry.UpdatePresentMon(144, 6.94, 120, 90);
        // Leaving out the averages clears AverageFps instead of keeping the 120 from before.
        registry.UpdatePresentMon(60, 16.7);
        Assert.Null(Get(registry, "AverageFps").CurrentValue);
        Assert.Equal(60, Get(registry, "Fps").CurrentValue);
    }

    [Fact]
    public void SaveSettings_ThenLoadSettings_RestoresStyles_AndFallsBackForUnusableValues()
    {
        var source = new SensorRegistry();
        var style = Get(source, "GpuPower").Style;
        style.Reset(true, "#FF112233", "#FF445566", "Consolas", 30, 7, " Board ");

        var saved = source.SaveSettings();
        // Keys are saved in lower case.
        Assert.True(saved.ContainsKey("gpupower"));

        var target = new SensorRegistry();
        // Blank color, empty font and zero size fall back to the defaults while order 3 is kept;
        // the unknown key is ignored.
        saved["CpuLoad"] = new OverlayItemSettings { Color = " ", FontFamily = "", FontSize = 0, Order = 3 };
        saved["Unknown"] = new OverlayItemSettings();
        target.LoadSettings(saved);

        var loaded = Get(target, "GpuPower");
        Assert.Equal(("#FF112233", "#FF445566", "Consolas", 30d, 7, true), (loaded.Style.Color, loaded.Style.ValueColor, loaded.Style.FontFamily, loaded.Style.FontSize, loaded.Style.Order, loaded.Style.IsVisible));
        // The custom name comes back trimmed.
        Assert.Equal("Board", loaded.DisplayName);

        var cpuLoad = Get(target, "CpuLoad").Style;
        Assert.Equal(("#FFFFFFFF", "Segoe UI", 18d, 3, true), (cpuLoad.Color, cpuLoad.FontFamily, cpuLoad.FontSize, cpuLoad.Order, cpuLoad.IsVisible));

        // Null settings leave the loaded styles as they were.
        target.LoadSettings(null);
        Assert.Equal("Board", Get(target, "GpuPower").DisplayName);
    }

    [Fact]
    public void ResetSensorStyle_AndResetAllSensorStyles_RestoreConstructorDefaults()
    {
        var registry = new SensorRegistry();
        var fps = Get(registry, "Fps");
        var cpuTemperature = Get(registry, "CpuTemperature");
        fps.Style.Reset(false, "#FF000000", "#FF000000", "Arial", 10, 20, "Frames");
        cpuTemperature.Style.Reset(true, "#FF000000", "#FF000000", "Arial", 10, 21, "Temp");

        // Only the given sensor goes back to its constructor defaults; the temperature keeps its
        // custom name.
        registry.ResetSensorStyle(fps);
        Assert.Equal((true, "#FF00FF88", 24d, 0, "FPS"), (fps.Style.IsVisible, fps.Style.Color, fps.Style.FontSize, fps.Style.Order, fps.DisplayName));
        Assert.Equal("Temp", cpuTemperature.DisplayName);

        registry.ResetAllSensorStyles();
        // CpuTemperature's defaults are hidden, orange and order 6, with no custom name.
        Assert.Equal((false, "#FFFFA500", 6, string.Empty), (cpuTemperature.Style.IsVisible, cpuTemperature.Style.Color, cpuTemperature.Style.Order, cpuTemperature.Style.CustomName));
    }

    [Fact]
    public void ResetStyles_HidesEveryReading_AndKeepsOrdersButThoseOfTheFrameRates()
    {
        var registry = new SensorRegistry();
        Get(registry, "Fps").Style.Order = 9;
        Get(registry, "AverageFps").Style.Order = 8;
        Get(registry, "GpuTemperature").Style.Reset(true, "#FF000000", "#FF000000", "Arial", 30, 5, "Hot");

        // Afterwards every sensor is hidden, Fps is back to order 0 while AverageFps and
        // GpuTemperature keep 8 and 5, and colors, fonts, sizes and names return to their
        // defaults.
        registry.ResetStyles();

        Assert.All(registry.Sensors, s => Assert.False(s.Style.IsVisible));
        Assert.Equal((0, 24d), (Get(registry, "Fps").Style.Order, Get(registry, "Fps").Style.FontSize));
        Assert.Equal((8, "#FFFFFFFF", 18d), (Get(registry, "AverageFps").Style.Order, Get(registry, "AverageFps").Style.Color, Get(registry, "AverageFps").Style.FontSize));
        Assert.Equal((5, "#FFFFA500", "Segoe UI", "GPU Core Temperature"), (Get(registry, "GpuTemperature").Style.Order, Get(registry, "GpuTemperature").Style.Color, Get(registry, "GpuTemperature").Style.FontFamily, Get(registry, "GpuTemperature").DisplayName));
    }
}
