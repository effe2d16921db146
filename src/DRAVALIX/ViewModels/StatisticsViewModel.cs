/*
 * Shows saved per-game session statistics and lets the user switch collection on or off and delete
 * entries. The list is filled from the statistics service at construction and on each Load call.
 * Deletions ask for confirmation in a modal dialog before removing data from both the service and
 * the bound collection. The enabled flag lives in a local field that mirrors the settings object
 * and is saved as soon as it is toggled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using DRAVALIX.Commands;
using DRAVALIX.Models;
using DRAVALIX.Services;
using DRAVALIX.Views;

namespace DRAVALIX.ViewModels;

public sealed class StatisticsViewModel : INotifyPropertyChanged
{
  readonly StatisticsService _statisticsService;
  readonly SettingsService _settingsService;
  readonly DravalixSettings _settings;

  bool _isStatisticsEnabled;

  public event PropertyChangedEventHandler? PropertyChanged;

  public ObservableCollection<GameSessionStatistics> Sessions { get; }

  public bool IsStatisticsEnabled
  {
    get => _isStatisticsEnabled;
    set
    {
      if (_isStatisticsEnabled == value)
      {
        return;
      }

      _isStatisticsEnabled = value;
      _settings.IsStatisticsEnabled = value;
      _settingsService.Save(_settings);
      OnPropertyChanged(nameof(IsStatisticsEnabled));
    }
  }

  public ICommand DeleteSessionCommand { get; }
  public ICommand DeleteAllSessionsCommand { get; }

  public StatisticsViewModel(
      StatisticsService statisticsService,
      SettingsService settingsService,
      DravalixSettings settings)
  {
    _statisticsService = statisticsService;
    _settingsService = settingsService;
    _settings = settings;
    // Seeded straight into the field, bypassing the setter, so construction neither saves nor
    // raises an event.
    _isStatisticsEnabled = settings.IsStatisticsEnabled;

    Sessions = new ObservableCollection<GameSessionStatistics>();
    DeleteSessionCommand = new RelayCommand(DeleteSession);
    DeleteAllSessionsCommand = new RelayCommand(DeleteAllSessions);
    Load();
  }

  public void Load()
  {
    Sessions.Clear();
    foreach (var session in _statisticsService.Load())
    {
      Sessions.Add(session);
    }
  }

  void DeleteSession(object? parameter)
  {
    if (parameter is not GameSessionStatistics session)
    {
      return;
    }

    var confirmationWindow = new ConfirmDialog("Delete statistics for \"" + session.GameName + "\"?")
    {
      Owner = Application.Current.MainWindow,
    };
    // The data is kept unless the dialog returns exactly true, so closing it any other way keeps
    // the session.
    if (confirmationWindow.ShowDialog() != true)
    {
      return;
    }

    // The service is called first and the bound row is removed afterwards, so a throwing service
    // call leaves the row in place.
    _statisticsService.DeleteSession(session);
    Sessions.Remove(session);
  }

  void DeleteAllSessions(object? parameter)
  {
    // An empty list skips the dialog entirely.
    if (Sessions.Count == 0)
    {
      return;
    }

    var confirmationWindow = new ConfirmDialog("Delete all saved statistics?")
    {
      Owner = Application.Current.MainWindow,
    };
    if (confirmationWindow.ShowDialog() != true)
    {
      return;
    }

    _statisticsService.DeleteAllSessions();
    Sessions.Clear();
  }

  void OnPropertyChanged([CallerMemberName] string? propertyName = null)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
