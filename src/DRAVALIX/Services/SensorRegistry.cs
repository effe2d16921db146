/*
 * Keeps the fixed catalogue of overlay sensors. Each is a SensorDefinition whose getter closure
 * reads either the four frame-rate fields here or the current SensorSnapshot. Callers push fresh
 * readings through UpdateHardware or UpdatePresentMon; both store the data and then recompute
 * IsAvailable for the sensors, which AvailableSensors filters on and sorts by style order. Each
 * sensor's Style is its user-editable look: LoadSettings and SaveSettings map it to and from
 * OverlayItemSettings keyed by sensor Id. The constructor clones the initial styles into
 * DefaultStyle so the reset methods can restore them. Getters read the shared state when called,
 * so shown values reflect the last update call.
 */
using System.Collections.ObjectModel;
using DRAVALIX.Hardware;
using DRAVALIX.Models;

namespace DRAVALIX.Services;

public sealed class SensorRegistry
{
    /// <summary>
    /// Frame-rate readings that only UpdatePresentMon sets. They stay null until its first call,
    /// and only the four PresentMon sensors' getters read them.
    /// </summary>
    private double? _fps;
    private double? _averageFps;
    private double? _onePercentLow;
    private double? _frameTime;

    /// <summary>
    /// Font names offered for sensor styles; the first matches the FontFamily that CreateStyle
    /// gives every sensor. Because this is an ObservableCollection, adding or removing names raises
    /// change notifications for bound views.
    /// </summary>
    public ObservableCollection<string> AvailableFonts { get; } = new()
    {
        "Segoe UI",
        "Consolas",
        "Arial",
        "Tahoma"
    };

    /// <summary>
    /// Set once in the constructor to 42 definitions. The array is never replaced, but each
    /// definition's Style and IsAvailable change over time.
    /// </summary>
    public IReadOnlyList<SensorDefinition> Sensors { get; }

    /// <summary>
    /// Evaluated anew on each enumeration, so it reflects the latest availability pass and any
    /// Order loaded from settings. OrderBy is stable, so sensors that share an Order keep their
    /// array order.
    /// </summary>
    public IEnumerable<SensorDefinition> AvailableSensors =>
        Sensors.Where(sensor => sensor.IsAvailable).OrderBy(sensor => sensor.Style.Order);

    /// <summary>
    /// Hardware readings for every non-PresentMon getter. It starts as an empty snapshot so the
    /// getters have an object to read before the first UpdateHardware.
    /// </summary>
    private SensorSnapshot _snapshot = new();

    /// <summary>
    /// The getters built here close over this instance, so later updates reach them without
    /// rebuilding the definitions; the starting styles are then recorded as defaults.
    /// </summary>
    public SensorRegistry()
    {
        // Order values run from 0 to 41 in array order, grouped as frame rate, CPU, GPU, memory,
        // cooling, motherboard and storage. Only Fps, AverageFps and OnePercentLow start visible;
        // every other CreateStyle call passes false.
        Sensors = new[]
        {
            // PresentMon
            new SensorDefinition
            {
                // Ids are the keys used by LoadSettings, SaveSettings and the PresentMon check in
                // RefreshAvailability, so renaming one leaves its saved settings unmatched. The
                // hardware getters below use the pattern is float v, which widens a float reading
                // to double and yields null otherwise: a CpuLoad of 42.5f gives 42.5, while a
                // missing reading gives null.
                Id = "Fps",
                DisplayNameKey = "SensorFps",
                Category = SensorCategory.PresentMon,
                Unit = "FPS",
                Style = CreateStyle(0, "#FF00FF88", 24, true),
                ValueGetter = () => _fps
            },
            new SensorDefinition
            {
                Id = "AverageFps",
                DisplayNameKey = "SensorAverageFps",
                Category = SensorCategory.PresentMon,
                Unit = "FPS",
                Style = CreateStyle(1, "#FF66CCFF", 20, true),
                ValueGetter = () => _averageFps
            },
            new SensorDefinition
            {
                Id = "OnePercentLow",
                DisplayNameKey = "SensorOnePercentLow",
                Category = SensorCategory.PresentMon,
                Unit = "FPS",
                Style = CreateStyle(2, "#FFFFFF00", 20, true),
                ValueGetter = () => _onePercentLow
            },
            new SensorDefinition
            {
                Id = "FrameTime",
                DisplayNameKey = "SensorFrameTime",
                Category = SensorCategory.PresentMon,
                Unit = "ms",
                Style = CreateStyle(3, "#FFFFFFFF", 18, false),
                ValueGetter = () => _frameTime
            },

            // CPU
            new SensorDefinition
            {
                Id = "CpuName",
                DisplayNameKey = "SensorCpuName",
                Category = SensorCategory.Cpu,
                IsTextOnly = true,
                Style = CreateStyle(4, "#FFFFFFFF", 18, false),
                TextGetter = () => _snapshot.CpuName
            },
            new SensorDefinition
            {
                Id = "CpuLoad",
                DisplayNameKey = "SensorCpuLoad",
                Category = SensorCategory.Cpu,
                Unit = "%",
                Style = CreateStyle(5, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuLoad is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuTemperature",
                DisplayNameKey = "SensorCpuTemperature",
                Category = SensorCategory.Cpu,
                Unit = "°C",
                Style = CreateStyle(6, "#FFFFA500", 18, false),
                ValueGetter = () => _snapshot.CpuTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuPower",
                DisplayNameKey = "SensorCpuPower",
                Category = SensorCategory.Cpu,
                Unit = "W",
                Style = CreateStyle(7, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuPower is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuClock",
                DisplayNameKey = "SensorCpuClock",
                Category = SensorCategory.Cpu,
                Unit = "MHz",
                Style = CreateStyle(8, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuCoreMaxTemperature",
                DisplayNameKey = "SensorCpuCoreMaxTemperature",
                Category = SensorCategory.Cpu,
                Unit = "°C",
                Style = CreateStyle(9, "#FFFFA500", 18, false),
                ValueGetter = () => _snapshot.CpuCoreMaxTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuPCoreClock",
                DisplayNameKey = "SensorCpuPCoreClock",
                Category = SensorCategory.Cpu,
                Unit = "MHz",
                Style = CreateStyle(10, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuPCoreClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuECoreClock",
                DisplayNameKey = "SensorCpuECoreClock",
                Category = SensorCategory.Cpu,
                Unit = "MHz",
                Style = CreateStyle(11, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuECoreClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuCacheClock",
                DisplayNameKey = "SensorCpuCacheClock",
                Category = SensorCategory.Cpu,
                Unit = "MHz",
                Style = CreateStyle(12, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuCacheClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuBusClock",
                DisplayNameKey = "SensorCpuBusClock",
                Category = SensorCategory.Cpu,
                Unit = "MHz",
                Style = CreateStyle(13, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuBusClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuVoltage",
                DisplayNameKey = "SensorCpuVoltage",
                Category = SensorCategory.Cpu,
                Unit = "V",
                Style = CreateStyle(14, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuVoltage is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuPCoreVoltage",
                DisplayNameKey = "SensorCpuPCoreVoltage",
                Category = SensorCategory.Cpu,
                Unit = "V",
                Style = CreateStyle(15, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuPCoreVoltage is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuECoreVoltage",
                DisplayNameKey = "SensorCpuECoreVoltage",
                Category = SensorCategory.Cpu,
                Unit = "V",
                Style = CreateStyle(16, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuECoreVoltage is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuCurrent",
                DisplayNameKey = "SensorCpuCurrent",
                Category = SensorCategory.Cpu,
                Unit = "A",
                Style = CreateStyle(17, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuCurrent is float v ? v : null
            },

            // GPU
            new SensorDefinition
            {
                Id = "GpuName",
                DisplayNameKey = "SensorGpuName",
                Category = SensorCategory.Gpu,
                IsTextOnly = true,
                Style = CreateStyle(18, "#FFFFFFFF", 18, false),
                TextGetter = () => _snapshot.GpuName
            },
            new SensorDefinition
            {
                Id = "GpuLoad",
                DisplayNameKey = "SensorGpuLoad",
                Category = SensorCategory.Gpu,
                Unit = "%",
                Style = CreateStyle(19, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuLoad is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuTemperature",
                DisplayNameKey = "SensorGpuTemperature",
                Category = SensorCategory.Gpu,
                Unit = "°C",
                Style = CreateStyle(20, "#FFFFA500", 18, false),
                ValueGetter = () => _snapshot.GpuTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuMemoryTemperature",
                DisplayNameKey = "SensorGpuMemoryTemperature",
                Category = SensorCategory.Gpu,
                Unit = "°C",
                Style = CreateStyle(21, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuMemoryTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuHotspot",
                DisplayNameKey = "SensorGpuHotspot",
                Category = SensorCategory.Gpu,
                Unit = "°C",
                Style = CreateStyle(22, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuHotspot is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuPower",
                DisplayNameKey = "SensorGpuPower",
                Category = SensorCategory.Gpu,
                Unit = "W",
                Style = CreateStyle(23, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuPower is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuClock",
                DisplayNameKey = "SensorGpuClock",
                Category = SensorCategory.Gpu,
                Unit = "MHz",
                Style = CreateStyle(24, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuMemoryClock",
                DisplayNameKey = "SensorGpuMemoryClock",
                Category = SensorCategory.Gpu,
                Unit = "MHz",
                Style = CreateStyle(25, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuMemoryClock is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuVoltage",
                DisplayNameKey = "SensorGpuVoltage",
                Category = SensorCategory.Gpu,
                Unit = "V",
                Style = CreateStyle(26, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuVoltage is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuFanRpm",
                DisplayNameKey = "SensorGpuFanRpm",
                Category = SensorCategory.Gpu,
                Unit = "RPM",
                Style = CreateStyle(27, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuFanRpm is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "GpuFanPercent",
                DisplayNameKey = "SensorGpuFanPercent",
                Category = SensorCategory.Gpu,
                Unit = "%",
                Style = CreateStyle(28, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.GpuFanPercent is float v ? v : null
            },

            // Memory
            new SensorDefinition
            {
                Id = "RamLoad",
                DisplayNameKey = "SensorRamLoad",
                Category = SensorCategory.Memory,
                Unit = "%",
                Style = CreateStyle(29, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.RamLoad is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "RamUsed",
                DisplayNameKey = "SensorRamUsed",
                Category = SensorCategory.Memory,
                Unit = "GB",
                Style = CreateStyle(30, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.RamUsed is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "VramUsed",
                DisplayNameKey = "SensorVramUsed",
                Category = SensorCategory.Memory,
                Unit = "GB",
                Style = CreateStyle(31, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.VramUsed is float v ? v : null
            },

            // Cooling
            new SensorDefinition
            {
                Id = "CpuFanRpm",
                DisplayNameKey = "SensorCpuFanRpm",
                Category = SensorCategory.Cooling,
                Unit = "RPM",
                Style = CreateStyle(32, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuFanRpm is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuFanPercent",
                DisplayNameKey = "SensorCpuFanPercent",
                Category = SensorCategory.Cooling,
                Unit = "%",
                Style = CreateStyle(33, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuFanPercent is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "PumpRpm",
                DisplayNameKey = "SensorPumpRpm",
                Category = SensorCategory.Cooling,
                Unit = "RPM",
                Style = CreateStyle(34, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.PumpRpm is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "PumpPercent",
                DisplayNameKey = "SensorPumpPercent",
                Category = SensorCategory.Cooling,
                Unit = "%",
                Style = CreateStyle(35, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.PumpPercent is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CaseFanRpm",
                DisplayNameKey = "SensorCaseFanRpm",
                Category = SensorCategory.Cooling,
                Unit = "RPM",
                Style = CreateStyle(36, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CaseFanRpm is float v ? v : null
            },

            // Motherboard
            new SensorDefinition
            {
                Id = "VrmTemperature",
                DisplayNameKey = "SensorVrmTemperature",
                Category = SensorCategory.Motherboard,
                Unit = "°C",
                Style = CreateStyle(37, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.VrmTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "PchTemperature",
                DisplayNameKey = "SensorPchTemperature",
                Category = SensorCategory.Motherboard,
                Unit = "°C",
                Style = CreateStyle(38, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.PchTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "CpuSocketTemperature",
                DisplayNameKey = "SensorCpuSocketTemperature",
                Category = SensorCategory.Motherboard,
                Unit = "°C",
                Style = CreateStyle(39, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.CpuSocketTemperature is float v ? v : null
            },
            new SensorDefinition
            {
                Id = "M2Temperature",
                DisplayNameKey = "SensorM2Temperature",
                Category = SensorCategory.Motherboard,
                Unit = "°C",
                Style = CreateStyle(40, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.M2Temperature is float v ? v : null
            },

            // Storage
            new SensorDefinition
            {
                Id = "StorageTemperature",
                DisplayNameKey = "SensorStorageTemperature",
                Category = SensorCategory.Storage,
                Unit = "°C",
                Style = CreateStyle(41, "#FFFFFFFF", 18, false),
                ValueGetter = () => _snapshot.StorageTemperature is float v ? v : null
            }
        };

        // Runs right after construction and before any LoadSettings call, so the defaults are the
        // hard-coded styles rather than user settings.
        foreach (var sensor in Sensors)
        {
            // A separate copy is needed because Style is changed in place through Reset; a shared
            // object would make the default follow every edit. CustomName is not copied, and the
            // resets pass an empty name instead.
            sensor.DefaultStyle = CloneStyle(sensor.Style);
        }
    }

    /// <summary>
    /// Replaces the whole hardware reading at once, so every hardware getter switches to the new
    /// snapshot together.
    /// </summary>
    public void UpdateHardware(SensorSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Availability has to be recomputed after the swap so that a reading which became null,
        // NaN or infinite drops its sensor from AvailableSensors.
        RefreshAvailability();
    }

    /// <summary>
    /// All four frame-rate fields are overwritten on every call, so leaving out averageFps or
    /// onePercentLow resets them to null instead of keeping earlier values.
    /// </summary>
    public void UpdatePresentMon(double? fps, double? frameTime, double? averageFps = null, double? onePercentLow = null)
    {
        _fps = fps;
        _frameTime = frameTime;
        _averageFps = averageFps;
        _onePercentLow = onePercentLow;
        // Recomputes availability for hardware sensors as well, against the current snapshot.
        RefreshAvailability();
    }

    /// <summary>
    /// Derives IsAvailable from each sensor's current value. Text sensors need a non-blank
    /// TextValue, and numeric ones need a value that is non-null and finite. The four PresentMon
    /// sensors are exempt and count as available even before any frame data arrives.
    /// </summary>
    private void RefreshAvailability()
    {
        foreach (var sensor in Sensors)
        {
            var value = sensor.ValueGetter();
            if (sensor.IsTextOnly)
            {
                // A TextValue that is null, empty or only whitespace marks the text sensor
                // unavailable.
                sensor.IsAvailable = !string.IsNullOrWhiteSpace(sensor.TextValue);
            }
            else
            {
                // Matches the four frame-rate Ids; these sensors are marked available whatever
                // their value.
                var isPresentMon = sensor.Id is "Fps" or "AverageFps" or "OnePercentLow" or "FrameTime";
                // Example: a CpuTemperature of 65 is available, but null, NaN or positive infinity
                // makes it unavailable and hides it from AvailableSensors.
                sensor.IsAvailable = isPresentMon || (value is not null
                    && !double.IsNaN(value.Value)
                    && !double.IsInfinity(value.Value));
            }
        }
    }

    /// <summary>
    /// Restores one sensor to the style captured at construction, including its original Order, and
    /// clears any custom name.
    /// </summary>
    public void ResetSensorStyle(SensorDefinition sensor)
    {
        var def = sensor.DefaultStyle;
        sensor.Style.Reset(
            def.IsVisible,
            def.Color,
            def.ValueColor,
            def.FontFamily,
            def.FontSize,
            def.Order,
            string.Empty);
    }

    /// <summary>
    /// Applies saved per-sensor settings onto the existing Style objects. A null dictionary leaves
    /// every style untouched, and sensors without an entry keep their current style.
    /// </summary>
    public void LoadSettings(IReadOnlyDictionary<string, OverlayItemSettings>? settings)
    {
        if (settings is null) return;

        foreach (var sensor in Sensors)
        {
            if (!settings.TryGetValue(sensor.Id, out var item)) continue;
            // Blank colour and font strings fall back to the sensor's current values rather than
            // clearing them.
            var color = string.IsNullOrWhiteSpace(item.Color) ? sensor.Style.Color : item.Color;
            var valueColor = string.IsNullOrWhiteSpace(item.ValueColor) ? sensor.Style.ValueColor : item.ValueColor;
            var font = string.IsNullOrWhiteSpace(item.FontFamily) ? sensor.Style.FontFamily : item.FontFamily;
            // A non-positive size counts as unset: a saved FontSize of 0 keeps the current size,
            // for example 18.
            var size = item.FontSize > 0 ? item.FontSize : sensor.Style.FontSize;
            // IsVisible and Order are taken from the entry as given, with no fallback, and a null
            // CustomName becomes an empty string.
            sensor.Style.Reset(item.IsVisible, color, valueColor, font, size, item.Order, item.CustomName ?? string.Empty);
        }
    }

    /// <summary>
    /// Captures the current Style of every sensor, keyed by Id, in a form LoadSettings can read
    /// back. Availability and default styles are not stored.
    /// </summary>
    public Dictionary<string, OverlayItemSettings> SaveSettings()
    {
        // Keys compare case-insensitively. The Ids differ even when case is ignored, so no entry
        // overwrites another.
        var result = new Dictionary<string, OverlayItemSettings>(StringComparer.OrdinalIgnoreCase);
        foreach (var sensor in Sensors)
        {
            // Each entry is a new OverlayItemSettings, so later style edits do not change the
            // returned dictionary.
            result[sensor.Id] = new OverlayItemSettings
            {
                IsVisible = sensor.Style.IsVisible,
                FontFamily = sensor.Style.FontFamily,
                FontSize = sensor.Style.FontSize,
                Color = sensor.Style.Color,
                ValueColor = sensor.Style.ValueColor,
                CustomName = sensor.Style.CustomName,
                Order = sensor.Style.Order
            };
        }
        return result;
    }

    /// <summary>
    /// Performs the same restoration as ResetSensorStyle for each sensor in turn.
    /// </summary>
    public void ResetAllSensorStyles()
    {
        foreach (var sensor in Sensors)
        {
            var def = sensor.DefaultStyle;
            sensor.Style.Reset(
                def.IsVisible,
                def.Color,
                def.ValueColor,
                def.FontFamily,
                def.FontSize,
                def.Order,
                string.Empty);
        }
    }

    /// <summary>
    /// Copies the six style fields into a new object, leaving CustomName at its default.
    /// </summary>
    private static SensorStyle CloneStyle(SensorStyle style) => new()
    {
        IsVisible = style.IsVisible,
        Color = style.Color,
        ValueColor = style.ValueColor,
        FontFamily = style.FontFamily,
        FontSize = style.FontSize,
        Order = style.Order
    };

    /// <summary>
    /// ValueColor and FontFamily are the same for every sensor. Order is required, while colour,
    /// size and visibility default to a hidden entry of size 18.
    /// </summary>
    private static SensorStyle CreateStyle(
        int order,
        string color = "#FFFFFFFF",
        double fontSize = 18,
        bool isVisible = false) => new()
    {
        IsVisible = isVisible,
        Color = color,
        ValueColor = "#FFB266FF",
        FontFamily = "Segoe UI",
        FontSize = fontSize,
        Order = order
    };

    /// <summary>
    /// Rebuilds styles from CreateStyle, not from the cloned DefaultStyle. Every sensor ends up
    /// hidden with its custom name cleared, and only the cases below get a colour or size other
    /// than the defaults.
    /// </summary>
    public void ResetStyles()
    {
        foreach (var sensor in Sensors)
        {
            // Baseline for sensors without a case: the current Order is kept, and colour, size and
            // visibility take the CreateStyle defaults.
            var style = CreateStyle(sensor.Style.Order);
            switch (sensor.Id)
            {
                // These frame-rate entries get the fixed orders 0, 2 and 3 instead of their
                // current Order. Their colours and sizes match the constructor, but they are
                // hidden.
                case "Fps":
                    style = CreateStyle(0, "#FF00FF88", 24, false);
                    break;
                case "OnePercentLow":
                    style = CreateStyle(2, "#FFFFFF00", 20, false);
                    break;
                case "FrameTime":
                    style = CreateStyle(3, "#FFFFFFFF", 18, false);
                    break;
                // Both temperatures keep their current Order and change only their colour.
                case "CpuTemperature":
                case "GpuTemperature":
                    style = CreateStyle(sensor.Style.Order, "#FFFFA500", 18, false);
                    break;
            }

            // Applies the chosen values in place; the empty string clears any custom name.
            sensor.Style.Reset(
                style.IsVisible,
                style.Color,
                style.ValueColor,
                style.FontFamily,
                style.FontSize,
                style.Order,
                string.Empty);
        }
    }
}
