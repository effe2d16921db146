/*
 * Per-item overlay style whose defaults are visible, Segoe UI at size 18, no custom name, and
 * unset (null) colours.
 */
namespace DRAVALIX.Models;

public sealed class OverlayItemSettings
{
    public bool IsVisible { get; set; } = true;

    public string? Color { get; set; }

    public string? ValueColor { get; set; }

    public string FontFamily { get; set; } = "Segoe UI";

    public double FontSize { get; set; } = 18;

    public string CustomName { get; set; } = string.Empty;

    public int Order { get; set; }
}
