/*
 * Plain settings bag for the overlay window's placement, opacity, background, border, spacing and
 * theme, with defaults applied at construction.
 */
namespace DRAVALIX.Models;

public sealed class OverlaySettings
{
    public bool IsEnabled { get; set; } = true;

    public double Opacity { get; set; } = 1.0;

    public double Left { get; set; } = 20;
    public double Top { get; set; } = 20;

    /// <summary>
    /// A default of 80 here and 100 for FontOpacity, against 1.0 for Opacity, puts these on a
    /// different scale from Opacity.
    /// </summary>
    public double BackgroundOpacity { get; set; } = 80;

    public double FontOpacity { get; set; } = 100;

    public bool ShowBackground { get; set; } = true;

    public int BorderThickness { get; set; } = 1;
    public bool HideWhenGameInactive { get; set; }

    public int OffsetX { get; set; } = 20;
    public int OffsetY { get; set; } = 20;

    public int LineSpacing { get; set; } = 2;

    public int Padding { get; set; } = 10;

    public bool UseAlignedValues { get; set; } = true;

    public double WindowTransparency { get; set; }

    public string ThemeFile { get; set; } = "DarkTheme.xaml";

    public string? BackgroundColor { get; set; }
    public string? BorderColor { get; set; }

    public bool ShowBorder { get; set; }

    public int PositionIndex { get; set; }
}
