/*
 * Describes one overlay sensor and builds its display text on demand: values come from the
 * ValueGetter and TextGetter delegates each time CurrentValue, TextValue, FormattedValue or
 * OverlayText is read, so nothing is cached. The label is the style's trimmed CustomName, or else
 * a built-in English name chosen from DisplayNameKey. The definition listens to its current Style
 * and re-raises a CustomName change as DisplayName and OverlayText notifications, so bound UI can
 * refresh the label.
 */
using System.ComponentModel;

namespace DRAVALIX.Models;

public sealed class SensorDefinition : INotifyPropertyChanged
{
    /// <summary>
    /// Subscribed in the constructor; the Style setter moves the subscription, so only the style
    /// currently assigned can raise events through this object.
    /// </summary>
    private SensorStyle _style = new();

    /// <summary>
    /// A separate instance that is never subscribed, so changing it raises nothing here.
    /// </summary>
    public SensorStyle DefaultStyle { get; set; } = new();

    public string Unit { get; init; } = string.Empty;

    public SensorDefinition()
    {
        _style.PropertyChanged += OnStylePropertyChanged;
    }

    public required string Id { get; init; }

    public required string DisplayNameKey { get; init; }

    public required SensorCategory Category { get; init; }

    public bool IsAvailable { get; set; }

    public SensorStyle Style
    {
        get => _style;
        set
        {
            // Reassigning the same instance raises no events and keeps the single subscription.
            if (ReferenceEquals(_style, value))
            {
                return;
            }

            _style.PropertyChanged -= OnStylePropertyChanged;
            _style = value;
            _style.PropertyChanged += OnStylePropertyChanged;

            // A new style may carry a different CustomName, so both texts that depend on it are
            // announced.
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(
                    nameof(DisplayName)
                )
            );

            PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(
                nameof(OverlayText)
            )
        );
        }
    }

    public bool IsTextOnly { get; init; }

    public Func<double?> ValueGetter { get; init; } =
        () => null;

    public Func<string?> TextGetter { get; init; } =
        () => null;

    /// <summary>
    /// Calls the getter on every read; the default getter yields null.
    /// </summary>
    public double? CurrentValue =>
        ValueGetter();

    public string TextValue =>
        TextGetter()?.Trim()
        ?? string.Empty;

    public string OverlayText =>
        $"{DisplayName}: {FormattedValue}";

    public string FormattedValue
    {
        get
        {
            // A missing value renders as an em dash with no unit.
            if (CurrentValue is not double value)
            {
                return "—";
            }

            // Unit matching is exact and case-sensitive; e.g. 1.2345 with "V" gives "1.235 V",
            // 16.667 with "ms" gives "16.67 ms", and 72.6 with any other unit gives 73.
            var format = Unit switch
            {
                "V" => "F3",
                "ms" => "F2",
                "GB" => "F1",
                "W" => "F1",
                _ => "F0"
            };

            // ToString uses the current culture, so the decimal separator follows the user's
            // locale.
            var formatted =
                value.ToString(format);

            // A blank unit leaves the bare number with no trailing space.
            return string.IsNullOrWhiteSpace(Unit)
                ? formatted
                : $"{formatted} {Unit}";
        }
    }

    public string DisplayName =>
    !string.IsNullOrWhiteSpace(Style.CustomName)
        ? Style.CustomName.Trim()
        : DefaultDisplayName;

    /// <summary>
    /// Unknown keys fall through to the key itself, so a missing mapping shows the raw key instead
    /// of failing.
    /// </summary>
    public string DefaultDisplayName =>
        DisplayNameKey switch
        {
            "SensorFps" => "FPS",
            "SensorAverageFps" => "Average FPS",
            "SensorOnePercentLow" => "1% Low",
            "SensorFrameTime" => "Frametime",

            "SensorCpuName" => "CPU Name",
            "SensorCpuLoad" => "CPU Load",
            "SensorCpuTemperature" => "CPU Package Temperature",
            "SensorCpuPower" => "CPU Power",
            "SensorCpuClock" => "CPU Clock",
            "SensorCpuCoreMaxTemperature" => "CPU Core Max Temperature",
            "SensorCpuPCoreClock" => "CPU P-Core Clock",
            "SensorCpuECoreClock" => "CPU E-Core Clock",
            "SensorCpuCacheClock" => "CPU Cache Clock",
            "SensorCpuBusClock" => "CPU Bus Clock",
            "SensorCpuVoltage" => "CPU Voltage",
            "SensorCpuPCoreVoltage" => "CPU P-Core Voltage",
            "SensorCpuECoreVoltage" => "CPU E-Core Voltage",
            "SensorCpuCurrent" => "CPU Current",

            "SensorGpuName" => "GPU Name",
            "SensorGpuLoad" => "GPU Load",
            "SensorGpuTemperature" => "GPU Core Temperature",
            "SensorGpuMemoryTemperature" => "GPU Memory Temperature",
            "SensorGpuHotspot" => "GPU Hotspot",
            "SensorGpuPower" => "GPU Power",
            "SensorGpuClock" => "GPU Core Clock",
            "SensorGpuMemoryClock" => "GPU Memory Clock",
            "SensorGpuVoltage" => "GPU Voltage",
            "SensorGpuFanRpm" => "GPU Fan RPM",
            "SensorGpuFanPercent" => "GPU Fan",

            "SensorRamLoad" => "RAM Load",
            "SensorRamUsed" => "RAM Used",

            "SensorVramUsed" => "VRAM Used",

            "SensorCpuFanRpm" => "CPU Fan RPM",
            "SensorCpuFanPercent" => "CPU Fan",
            "SensorPumpRpm" => "Pump RPM",
            "SensorPumpPercent" => "Pump",
            "SensorCaseFanRpm" => "Case Fan RPM",

            "SensorVrmTemperature" => "VRM Temperature",
            "SensorPchTemperature" => "PCH Temperature",
            "SensorCpuSocketTemperature" => "CPU Socket Temperature",
            "SensorM2Temperature" => "M.2 Temperature",
            "SensorStorageTemperature" => "Drive Temperature",

            _ => DisplayNameKey
        };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnStylePropertyChanged(
    object? sender,
    PropertyChangedEventArgs e
    )
    {
        // Colour, font, order and visibility changes are not forwarded; only CustomName affects
        // the texts exposed here.
        if (e.PropertyName != nameof(SensorStyle.CustomName))
        {
            return;
        }

        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(nameof(DisplayName))
        );

        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(nameof(OverlayText))
        );
    }
}
