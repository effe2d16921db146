/*
 * Lets the user edit the registry's sensors through a bindable mirror of its list, with commands
 * to reorder, pick colours and reset styles. Each sensor command expects the sensor as its
 * parameter and ignores anything else. Moving an item reorders the collection and then rewrites
 * every sensor's Style.Order from its position, while Refresh brings the registry's order back in
 * with the fewest collection changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DRAVALIX.Commands;
using DRAVALIX.Models;
using DRAVALIX.Services;
using DRAVALIX.Views;

namespace DRAVALIX.ViewModels;

public sealed class SensorsViewModel
{
  readonly SensorRegistry _sensorRegistry;

  readonly AppearanceViewModel _appearanceViewModel;

  public SensorsViewModel(
        SensorRegistry sensorRegistry,
        AppearanceViewModel appearanceViewModel)
  {
    _sensorRegistry = sensorRegistry;
    _appearanceViewModel = appearanceViewModel;

    MoveUpCommand = new RelayCommand(MoveUp);

    MoveDownCommand = new RelayCommand(MoveDown);

    SelectColorCommand =
        new RelayCommand(SelectColor);

    SelectValueColorCommand =
        new RelayCommand(SelectValueColor);
    ResetSensorCommand =
        new RelayCommand(ResetSensor);

    // Binds the parameterless overload and discards the command argument.
    ResetAllSensorsCommand =
        new RelayCommand(_ => ResetAllSensors());
  }
  void ResetSensor(object? parameter)
  {
    if (parameter is not SensorDefinition sensor)
    {
      return;
    }

    _sensorRegistry.ResetSensorStyle(sensor);

    Refresh();
  }

  void ResetAllSensors(object? parameter)
  {
    _sensorRegistry.ResetAllSensorStyles();

    Refresh();
  }
  void ResetAllSensors()
  {
    _sensorRegistry.ResetAllSensorStyles();

    Refresh();
  }
  public AppearanceViewModel Appearance => _appearanceViewModel;

  public ObservableCollection<string> AvailableFonts => _sensorRegistry.AvailableFonts;

  public ObservableCollection<SensorDefinition> Sensors { get; } = [];

  public ICommand MoveUpCommand { get; }

  public ICommand MoveDownCommand { get; }

  public ICommand SelectColorCommand { get; }

  public ICommand SelectValueColorCommand { get; }

  public ICommand ResetSensorCommand { get; }

  public ICommand ResetAllSensorsCommand { get; }

  /// <summary>
  /// Syncs in place instead of clearing, so existing item views survive. It first drops sensors the
  /// registry no longer lists, walking backwards so RemoveAt does not shift indices still to be
  /// visited. It then places each registry sensor at its index by skipping, moving or inserting.
  /// Example: current [B, A] and registry [A, B, C]; A moves to 0, B is already at 1, and C is
  /// inserted at 2.
  /// </summary>
  public void Refresh()
  {
    var sensors = _sensorRegistry.AvailableSensors.ToList();

    for (var index = Sensors.Count - 1; index >= 0; index--)
    {
      if (!sensors.Contains(Sensors[index]))
      {
        Sensors.RemoveAt(index);
      }
    }

    for (var targetIndex = 0; targetIndex < sensors.Count; targetIndex++)
    {
      var sensor = sensors[targetIndex];

      if (targetIndex < Sensors.Count && ReferenceEquals(Sensors[targetIndex], sensor))
      {
        continue;
      }

      var existingIndex = Sensors.IndexOf(sensor);

      if (existingIndex >= 0)
      {
        Sensors.Move(existingIndex, targetIndex);
      }
      else
      {
        Sensors.Insert(targetIndex, sensor);
      }
    }
  }

  void MoveUp(object? parameter)
  {
    if (parameter is not SensorDefinition sensor)
    {
      return;
    }

    var index = Sensors.IndexOf(sensor);

    // The first item (0) or a sensor not in the list (-1) cannot move up.
    if (index <= 0)
    {
      return;
    }

    Sensors.Move(index, index - 1);

    UpdateOrder();
  }

  void MoveDown(object? parameter)
  {
    if (parameter is not SensorDefinition sensor)
    {
      return;
    }

    var index = Sensors.IndexOf(sensor);

    if (index < 0 || index >= Sensors.Count - 1)
    {
      return;
    }

    Sensors.Move(index, index + 1);

    UpdateOrder();
  }

  /// <summary>
  /// Writes positions 0..n-1 into Style.Order so that the preview's sort by Order follows this list
  /// after any move.
  /// </summary>
  void UpdateOrder()
  {
    for (var index = 0; index < Sensors.Count; index++)
    {
      Sensors[index].Style.Order = index;
    }
  }

  void SelectColor(object? parameter)
  {
    if (parameter is not SensorDefinition sensor)
    {
      return;
    }

    var dialog = new ColorPickerWindow { Owner = Application.Current.MainWindow };
    // Cancelling the dialog or getting no brush leaves the style unchanged.
    if (dialog.ShowDialog() != true || dialog.SelectedBrush is null)
    {
      return;
    }

    var color = dialog.SelectedBrush.Color;
    // Stored as #AARRGGBB hex with alpha first; for example, opaque red becomes #FFFF0000.
    sensor.Style.Color = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
  }

  void SelectValueColor(object? parameter)
  {
    if (parameter is not SensorDefinition sensor)
    {
      return;
    }

    var dialog = new ColorPickerWindow { Owner = Application.Current.MainWindow };
    if (dialog.ShowDialog() != true || dialog.SelectedBrush is null)
    {
      return;
    }

    var color = dialog.SelectedBrush.Color;
    // Same flow as SelectColor, but the picked colour goes to the value text.
    sensor.Style.ValueColor = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
  }
}
