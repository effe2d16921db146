/*
 * Modal palette that builds one swatch button per hex string in _colors and keeps a single swatch
 * highlighted. The chosen color is exposed as SelectedBrush. Apply closes with DialogResult true
 * only after a swatch has been clicked, and Cancel closes with false. Callers read SelectedBrush
 * after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DRAVALIX.Views;

public partial class ColorPickerWindow : Window
{
    /// <summary>
    /// The highlighted swatch, which is null until the first click. It is kept so its look can be
    /// restored when another swatch is picked.
    /// </summary>
    private Button? _selectedButton;

    /// <summary>
    /// Set only by swatch clicks, so it stays null if the user never picks.
    /// </summary>
    public SolidColorBrush? SelectedBrush { get; private set; }

    public ColorPickerWindow()
    {
        InitializeComponent();

        CreateColorButtons();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this array is filled before
    /// CreateColorButtons reads it. Every entry must parse with BrushConverter, or construction
    /// fails.
    /// </summary>
    private readonly string[] _colors =
    {
        // =========================
        // BLACK / DARK GRAYS
        // =========================

        "#000000", "#050607", "#0B0D10", "#111111", "#181A1F",
        "#1A1F26", "#23272E", "#263238", "#30343B", "#3A3F47",
        "#4B515A", "#5C636E", "#707780", "#8A9199", "#A7ADB4",
        "#C5C9CE", "#E5E5E5", "#FFFFFF",

        // =========================
        // RED
        // =========================

        "#3B0A0A", "#5A1111", "#7A1F1F", "#8B1E1E", "#A4262C",
        "#B3261E", "#C62828", "#E53935", "#FF5252", "#FF7A7A",

        // =========================
        // ORANGE
        // =========================

        "#4A2100", "#6A3100", "#8A5A00", "#A65A00", "#C96A00",
        "#D97706", "#F59E0B", "#FF9800", "#FFB74D", "#FFD180",

        // =========================
        // YELLOW
        // =========================

        "#4A3B00", "#6B5500", "#8A6D00", "#A88400", "#C9A000",
        "#E0B400", "#FACC15", "#FFE85C", "#FFF176", "#FFF9C4",

        // =========================
        // GREEN
        // =========================

        "#0B2E1A", "#123D24", "#1F6B3A", "#237A45", "#2E8B57",
        "#00A651", "#16A34A", "#22C55E", "#35FF88", "#86EFAC",

        // =========================
        // TEAL / CYAN
        // =========================

        "#073B3A", "#0B525B", "#0F6B6D", "#0E7490", "#0891B2",
        "#06B6D4", "#14B8A6", "#2DD4BF", "#67E8F9", "#99F6E4",

        // =========================
        // BLUE
        // =========================

        "#0A1F44", "#102A56", "#164E63", "#1D4E89", "#1E40AF",
        "#2563EB", "#0078D4", "#0A84FF", "#38BDF8", "#7DD3FC",

        // =========================
        // PURPLE / VIOLET
        // =========================

        "#1E123A", "#2C1A54", "#312E81", "#4338CA", "#5B21B6",
        "#6D28D9", "#7C3AED", "#8B5CF6", "#A78BFA", "#C4B5FD",

        // =========================
        // MAGENTA / PINK
        // =========================

        "#3B102F", "#5A1745", "#701A75", "#86198F", "#A21CAF",
        "#C026D3", "#DB2777", "#EC4899", "#F472B6", "#F9A8D4",

        // =========================
        // BROWN
        // =========================

        "#2B1A12", "#3E2723", "#4E342E", "#5D4037", "#6D4C41",
        "#795548", "#8D6E63", "#A1887F", "#BCAAA4", "#D7CCC8"
    };

    private void CreateColorButtons()
    {
        foreach (string color in _colors)
        {
            // The cast holds because hex color strings convert to a SolidColorBrush.
            var brush = (SolidColorBrush)
                new BrushConverter().ConvertFromString(color)!;

            // Tag keeps the hex string so the click handler can rebuild the brush. FindResource
            // throws if ColorButtonStyle cannot be found, and the local values set here override
            // that style's setters.
            var button = new Button
            {
                Width = 42,
                Height = 42,
                Margin = new Thickness(4),
                Background = brush,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = color,
                Tag = color,
                Style = (Style)FindResource("ColorButtonStyle")
            };

            button.Click += ColorButton_Click;

            ColorsPanel.Children.Add(button);
        }
    }

    private void ColorButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not string color)
            return;

        // Only one swatch shows the selected state, so the previous one goes back to the gray
        // 1-pixel border and loses its checkmark.
        if (_selectedButton is not null)
        {
            // This drops the AccentBrush resource reference set on selection before the plain gray
            // is restored.
            _selectedButton.ClearValue(BorderBrushProperty);
            _selectedButton.BorderBrush = Brushes.Gray;
            _selectedButton.BorderThickness = new Thickness(1);
            _selectedButton.Content = null;
        }

        _selectedButton = button;

        // A resource reference makes the highlight follow AccentBrush if the theme changes while
        // the dialog is open.
        button.SetResourceReference(BorderBrushProperty, "AccentBrush");
        button.BorderThickness = new Thickness(4);

        button.Content = "✓";

        var bg = button.Background as SolidColorBrush;

        if (bg is not null)
        {
            // The checkmark color is chosen against the swatch's own background so it stays
            // readable.
            button.Foreground = GetContrastingBrush(bg.Color);
        }

        // A new brush is built from the Tag text rather than handing out the button's Background
        // instance.
        SelectedBrush =
            (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
    }

    private static Brush GetContrastingBrush(Color color)
    {
        // Weighted luma on a 0–255 scale. For #FFD180 (255, 209, 128): 76.245 + 122.683 + 14.592 =
        // 213.52, which is above 150, so the result is black. For #1E40AF (30, 64, 175): 8.97 +
        // 37.568 + 19.95 = 66.49, so the result is white.
        double luminance =
            (0.299 * color.R +
             0.587 * color.G +
             0.114 * color.B);

        return luminance > 150
            ? Brushes.Black
            : Brushes.White;
    }

    private void ApplyButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Apply does nothing without a pick, so a true result always comes with a non-null
        // SelectedBrush.
        if (SelectedBrush is null)
            return;

        DialogResult = true;
    }

    private void CancelButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
