/*
 * Observable style for one sensor. Every setter goes through SetField, which stores the value and
 * raises PropertyChanged with the property's name only when the value actually differs. Reset
 * applies a whole style in one call and raises one notification for each property that changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DRAVALIX.Models;

public sealed class SensorStyle : INotifyPropertyChanged
{
    /// <summary>
    /// Starts hidden, unlike OverlayItemSettings, which defaults to visible; both colours start as
    /// opaque white in #AARRGGBB form.
    /// </summary>
    private bool _isVisible;
    private string _color = "#FFFFFFFF";
    private string _valueColor = "#FFFFFFFF";
    private string _customName = string.Empty;
    private string _fontFamily = "Segoe UI";
    private double _fontSize = 18;
    private int _order;

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public string Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    public string ValueColor
    {
        get => _valueColor;
        set => SetField(ref _valueColor, value);
    }

    public string CustomName
    {
        get => _customName;
        set => SetField(ref _customName, value);
    }

    public string FontFamily
    {
        get => _fontFamily;
        set => SetField(ref _fontFamily, value);
    }

    public double FontSize
    {
        get => _fontSize;
        set => SetField(ref _fontSize, value);
    }

    public int Order
    {
        get => _order;
        set => SetField(ref _order, value);
    }

    /// <summary>
    /// Assigns in a fixed order with CustomName last; leaving customName out clears any existing
    /// custom name to empty.
    /// </summary>
    public void Reset(
    bool isVisible,
    string color,
    string valueColor,
    string fontFamily,
    double fontSize,
    int order,
    string customName = ""
    )
    {
        IsVisible = isVisible;
        Color = color;
        ValueColor = valueColor;
        FontFamily = fontFamily;
        FontSize = fontSize;
        Order = order;
        CustomName = customName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(
        [CallerMemberName] string? propertyName = null
    )
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName)
        );
    }

    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null
    )
    {
        // Default equality compares strings by value and ordinally, so assigning an equal string
        // raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
