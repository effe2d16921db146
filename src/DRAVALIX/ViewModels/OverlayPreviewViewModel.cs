/*
 * Feeds the overlay preview: it shares the appearance settings and keeps only the visible sensors,
 * sorted by their style order.
 */
using System.Collections.ObjectModel;
using DRAVALIX.Models;

namespace DRAVALIX.ViewModels;

public sealed class OverlayPreviewViewModel
{
  public AppearanceViewModel Appearance { get; }

  public ObservableCollection<SensorDefinition> Sensors { get; } = [];

  public bool HasSensors => Sensors.Count > 0;

  public OverlayPreviewViewModel(AppearanceViewModel appearance)
  {
    Appearance = appearance;
  }

  public void Refresh(IEnumerable<SensorDefinition> availableSensors)
  {
    // Rebuilds the list each call; OrderBy is stable, so sensors with equal Order keep their input
    // order.
    Sensors.Clear();

    foreach (var sensor in availableSensors
      .Where(sensor => sensor.Style.IsVisible)
      .OrderBy(sensor => sensor.Style.Order))
    {
      Sensors.Add(sensor);
    }
  }
}
