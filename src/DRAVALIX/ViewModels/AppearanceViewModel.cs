/*
 * Holds the overlay's look and placement as bindable properties and turns raw percentages and
 * pixel counts into WPF-ready values such as 0 to 1 opacities, thicknesses, alignments and
 * translate offsets. Every setter goes through SetField, which raises a change event only on a
 * real change. Setters then also announce each derived property that reads the same field, so
 * bound views refresh. LoadFromSettings and SaveToSettings copy the state to and from an
 * OverlaySettings object, storing colours as strings, and Reset puts fixed defaults back through
 * the same setters.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using DRAVALIX.Models;

namespace DRAVALIX.ViewModels;

public sealed class AppearanceViewModel : INotifyPropertyChanged
{
  double _backgroundOpacity = 80;
  double _fontOpacity = 100;

  int _borderThickness = 1;

  Brush _backgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 6, 7));

  /// <summary>
  /// Looked up in the application resources when the instance is built; if no application is
  /// running or no brush has that key, it is transparent.
  /// </summary>
  Brush _borderBrush = GetThemeBrush("BorderBrush");

  int _offsetX = 20;

  int _offsetY = 20;
  int _lineSpacing = 2;

  int _padding = 10;
  bool _showBackground = true;
  bool _showBorder = false;
  /// <summary>
  /// These choices match the 1 to 20 range that the BorderThickness setter clamps to.
  /// </summary>
  public int[] BorderThicknessOptions { get; } =
      [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20];

  public event PropertyChangedEventHandler? PropertyChanged;


  public double WindowTransparency
  {
    get => _windowTransparency;
    set
    {
      // Transparency is a percentage clamped to 0..70, so the window stays at least 30% opaque;
      // for example, 90 becomes 70, which gives WindowOpacityValue 0.3.
      var normalizedValue = Math.Clamp(value, 0, 70);

      if (SetField(ref _windowTransparency, normalizedValue))
      {
        OnPropertyChanged(nameof(WindowOpacityValue));
        OnPropertyChanged(nameof(WindowBackgroundOpacity));
      }
    }
  }
  private double _windowTransparency;

  /// <summary>
  /// Both values invert the percentage, so transparency 25 gives 1.0 - 0.25 = 0.75.
  /// </summary>
  public double WindowOpacityValue =>
      1.0 - (WindowTransparency / 100.0);
  public double WindowBackgroundOpacity =>
      1.0 - (WindowTransparency / 100.0);

  public bool UseAlignedValues
  {
    get => _useAlignedValues;
    set => SetField(ref _useAlignedValues, value);
  }

  bool _useAlignedValues;

  public double BackgroundOpacity
  {
    get => _backgroundOpacity;
    set
    {
      // The percentage is not clamped here; it is clamped when EffectiveBackgroundBrush turns it
      // into an alpha byte.
      if (SetField(ref _backgroundOpacity, value))
      {
        OnPropertyChanged(nameof(BackgroundOpacityValue));
        OnPropertyChanged(nameof(EffectiveBackgroundBrush));
      }
    }
  }

  public double BackgroundOpacityValue => BackgroundOpacity / 100.0;

  public double FontOpacity
  {
    get => _fontOpacity;
    set
    {
      if (SetField(ref _fontOpacity, value))
      {
        OnPropertyChanged(nameof(FontOpacityValue));
      }
    }
  }

  public double FontOpacityValue => FontOpacity / 100.0;

  public Brush BackgroundBrush
  {
    get => _backgroundBrush;
    set
    {
      if (SetField(ref _backgroundBrush, value))
      {
        OnPropertyChanged(nameof(EffectiveBackgroundBrush));
      }
    }
  }

  public Brush EffectiveBackgroundBrush
  {
    get
    {
      if (!ShowBackground)
      {
        return Brushes.Transparent;
      }

      // Only solid brushes get the opacity baked in as alpha, on a copy of the colour struct
      // inside a new brush, so the stored BackgroundBrush keeps its own alpha. For example,
      // opacity 80 gives 0.8 * 255 = 204. Other brush types are returned unchanged and ignore
      // BackgroundOpacity.
      if (BackgroundBrush is SolidColorBrush solidBrush)
      {
        var color = solidBrush.Color;

        color.A = (byte)Math.Clamp(
            BackgroundOpacityValue * 255,
            0,
            255);

        return new SolidColorBrush(color);
      }

      return BackgroundBrush;
    }
  }
  public Brush BorderBrush
  {
    get => _borderBrush;
    set => SetField(ref _borderBrush, value);
  }

  public bool ShowBackground
  {
    get => _showBackground;
    set
    {
      if (SetField(ref _showBackground, value))
      {
        OnPropertyChanged(nameof(EffectiveBackgroundBrush));
      }
    }
  }

  public bool ShowBorder
  {
    get => _showBorder;
    set => SetField(ref _showBorder, value);
  }

  public int BorderThickness
  {
    get => _borderThickness;
    set
    {
      var normalized = Math.Clamp(value, 1, 20);

      if (SetField(ref _borderThickness, normalized))
      {
        OnPropertyChanged(nameof(OverlayBorderThickness));
      }
    }
  }

  public Thickness OverlayBorderThickness =>
      new(BorderThickness);

  /// <summary>
  /// The index picks one of eight anchors: 0..2 are the top row (left, center, right), 3 and 4 are
  /// middle left and right, and 5..7 are the bottom row (left, center, right). Values outside 0..7
  /// fall back to top-left, and a change re-announces every alignment and translation.
  /// </summary>
  public int OverlayPositionIndex
  {
    get => _overlayPositionIndex;
    set
    {
      if (SetField(ref _overlayPositionIndex, value))
      {
        OnPropertyChanged(nameof(OverlayHorizontalAlignment));
        OnPropertyChanged(nameof(OverlayVerticalAlignment));
        OnPropertyChanged(nameof(OverlayTranslateX));
        OnPropertyChanged(nameof(OverlayTranslateY));
      }
    }
  }

  int _overlayPositionIndex;

  public System.Windows.HorizontalAlignment OverlayHorizontalAlignment =>
      OverlayPositionIndex switch
      {
        0 or 3 or 5 => System.Windows.HorizontalAlignment.Left,
        1 or 6 => System.Windows.HorizontalAlignment.Center,
        2 or 4 or 7 => System.Windows.HorizontalAlignment.Right,
        _ => System.Windows.HorizontalAlignment.Left
      };

  public System.Windows.VerticalAlignment OverlayVerticalAlignment =>
      OverlayPositionIndex switch
      {
        0 or 1 or 2 => System.Windows.VerticalAlignment.Top,
        3 or 4 => System.Windows.VerticalAlignment.Center,
        5 or 6 or 7 => System.Windows.VerticalAlignment.Bottom,
        _ => System.Windows.VerticalAlignment.Top
      };

  public int OffsetX
  {
    get => _offsetX;
    set
    {
      if (SetField(ref _offsetX, value))
      {
        OnPropertyChanged(nameof(OverlayTranslateX));
      }
    }
  }

  public int OffsetY
  {
    get => _offsetY;
    set
    {
      if (SetField(ref _offsetY, value))
      {
        OnPropertyChanged(nameof(OverlayTranslateY));
      }
    }
  }

  /// <summary>
  /// Offsets push the overlay inward from its anchor. On right-anchored positions X is negated, so
  /// OffsetX 20 at index 4 becomes -20 and moves left, away from the right edge.
  /// </summary>
  public double OverlayTranslateX =>
    OverlayPositionIndex is 2 or 4 or 7
      ? -OffsetX
      : OffsetX;

  /// <summary>
  /// Bottom-row positions negate Y in the same way, so the offset lifts the overlay up from the
  /// bottom edge.
  /// </summary>
  public double OverlayTranslateY =>
    OverlayPositionIndex is 5 or 6 or 7
      ? -OffsetY
      : OffsetY;

  public int LineSpacing
  {
    get => _lineSpacing;
    set
    {
      if (SetField(ref _lineSpacing, value))
      {
        OnPropertyChanged(nameof(SensorLineMargin));
      }
    }
  }

  /// <summary>
  /// Spacing becomes a bottom margin under each sensor line, and negative values are floored to
  /// zero; LineSpacing -3 gives margin 0 but still stores -3.
  /// </summary>
  public System.Windows.Thickness SensorLineMargin =>
      new(0, 0, 0, Math.Max(0, LineSpacing));

  public int Padding
  {
    get => _padding;
    set
    {
      if (SetField(ref _padding, value))
      {
        OnPropertyChanged(nameof(OverlayPaddingThickness));
      }
    }
  }

  public System.Windows.Thickness OverlayPaddingThickness =>
      new(Padding);
  /// <summary>
  /// Assigns through the public setters so that clamping and notifications run for each value; for
  /// example, a stored transparency of 90 loads as 70.
  /// </summary>
  public void LoadFromSettings(OverlaySettings settings)
  {
    WindowTransparency = settings.WindowTransparency;
    BackgroundOpacity = settings.BackgroundOpacity;
    FontOpacity = settings.FontOpacity;
    ShowBackground = settings.ShowBackground;
    ShowBorder = settings.ShowBorder;
    BorderThickness = settings.BorderThickness;
    OverlayPositionIndex = settings.PositionIndex;
    OffsetX = settings.OffsetX;
    OffsetY = settings.OffsetY;
    LineSpacing = settings.LineSpacing;
    Padding = settings.Padding;
    UseAlignedValues = settings.UseAlignedValues;
    if (!string.IsNullOrWhiteSpace(settings.BackgroundColor))
    {
      try
      {
        // Any string BrushConverter can parse, such as "#050607" or a named colour, is accepted; a
        // parse failure or a blank value falls back to the near-black default.
        BackgroundBrush = (Brush)new BrushConverter().ConvertFromString(settings.BackgroundColor)!;
      }
      catch
      {
        BackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 6, 7));
      }
    }
    else
    {
      BackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 6, 7));
    }
    // A missing or unparsable border colour falls back to the theme's border brush, as Reset does.
    try
    {
      BorderBrush = string.IsNullOrWhiteSpace(settings.BorderColor)
          ? GetThemeBrush("BorderBrush")
          : (Brush)new BrushConverter().ConvertFromString(settings.BorderColor)!;
    }
    catch
    {
      BorderBrush = GetThemeBrush("BorderBrush");
    }
  }

  public void SaveToSettings(OverlaySettings settings)
  {
    settings.WindowTransparency = WindowTransparency;
    settings.BackgroundOpacity = BackgroundOpacity;
    settings.FontOpacity = FontOpacity;
    settings.ShowBackground = ShowBackground;
    settings.ShowBorder = ShowBorder;
    settings.BorderThickness = BorderThickness;
    settings.PositionIndex = OverlayPositionIndex;
    settings.OffsetX = OffsetX;
    settings.OffsetY = OffsetY;
    settings.LineSpacing = LineSpacing;
    settings.Padding = Padding;
    settings.UseAlignedValues = UseAlignedValues;
    // Colours are written as #AARRGGBB only for solid brushes. A non-solid background is saved as
    // the default dark colour, and a non-solid border as null, which LoadFromSettings turns back
    // into the theme brush.
    settings.BackgroundColor = BackgroundBrush is SolidColorBrush background
        ? background.Color.ToString()
        : "#050607";
    settings.BorderColor = BorderBrush is SolidColorBrush border
        ? border.Color.ToString()
        : null;
  }

  /// <summary>
  /// Goes through the setters so bound views are notified; transparency returns to 0 and
  /// UseAlignedValues is set to true.
  /// </summary>
  public void Reset()
  {
    WindowTransparency = 0;
    BackgroundOpacity = 80;
    FontOpacity = 100;
    OverlayPositionIndex = 0;
    OffsetX = 20;
    OffsetY = 20;
    LineSpacing = 2;
    Padding = 10;
    UseAlignedValues = true;
    ShowBackground = true;
    ShowBorder = false;
    BorderThickness = 1;
    BackgroundBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 6, 7));
    BorderBrush = GetThemeBrush("BorderBrush");
  }
  static Brush GetThemeBrush(string resourceKey)
  {
    if (Application.Current?.TryFindResource(resourceKey) is Brush brush)
    {
      return brush;
    }
    return Brushes.Transparent;
  }
  /// <summary>
  /// Returns true only on a real change so callers can raise their dependent notifications, and
  /// CallerMemberName supplies the property name. Brushes compare by reference here, so assigning a
  /// new brush of the same colour still counts as a change.
  /// </summary>
  bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
  {
    if (EqualityComparer<T>.Default.Equals(field, value))
    {
      return false;
    }
    field = value;
    OnPropertyChanged(propertyName);
    return true;
  }

  void OnPropertyChanged([CallerMemberName] string? propertyName = null)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
