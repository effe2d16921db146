/*
 * Exposes the general application options for binding, writing each change straight into the
 * shared settings object and saving it at once. Every setter returns early when nothing changes,
 * so repeated values raise no event and cause no save. Close behaviour is shown as two radio-style
 * flags over one enum, and language as two flags over one string. Setting a flag to false does
 * nothing; only setting one to true switches the underlying value and notifies its partner.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DRAVALIX.Models;
using DRAVALIX.Services;

namespace DRAVALIX.ViewModels;

public sealed class SettingsViewModel : INotifyPropertyChanged
{
  readonly DravalixSettings _settings;
  readonly SettingsService _settingsService;

  public SettingsViewModel(DravalixSettings settings, SettingsService settingsService)
  {
    _settings = settings;
    _settingsService = settingsService;
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  public bool StartWithWindows
  {
    get => _settings.StartWithWindows;
    set
    {
      if (_settings.StartWithWindows == value)
      {
        return;
      }

      _settings.StartWithWindows = value;
      OnPropertyChanged();
      Save();
    }
  }

  public bool StartMinimized
  {
    get => _settings.StartMinimized;
    set
    {
      if (_settings.StartMinimized == value)
      {
        return;
      }

      _settings.StartMinimized = value;
      OnPropertyChanged();
      Save();
    }
  }

  public bool MinimizeToTray
  {
    get => _settings.MinimizeToTray;
    set
    {
      if (_settings.MinimizeToTray == value)
      {
        return;
      }

      _settings.MinimizeToTray = value;

      // Closing to the tray needs tray minimising, so turning that off moves the close behaviour
      // to exiting and refreshes both close flags before the save.
      if (!value && _settings.CloseBehavior == CloseBehavior.MinimizeToTray)
      {
        _settings.CloseBehavior = CloseBehavior.ExitApplication;
        OnPropertyChanged(nameof(CloseToTray));
        OnPropertyChanged(nameof(CloseApplication));
      }

      OnPropertyChanged();
      OnPropertyChanged(nameof(CanCloseToTray));
      Save();
    }
  }

  public bool CanCloseToTray => MinimizeToTray;

  public bool CloseToTray
  {
    get => _settings.CloseBehavior == CloseBehavior.MinimizeToTray;
    set
    {
      // Ignores false, and also ignores true while MinimizeToTray is off, which keeps the rule
      // that closing to the tray needs tray minimising.
      if (!value || !MinimizeToTray)
      {
        return;
      }

      if (_settings.CloseBehavior == CloseBehavior.MinimizeToTray)
      {
        return;
      }

      _settings.CloseBehavior = CloseBehavior.MinimizeToTray;
      OnPropertyChanged();
      OnPropertyChanged(nameof(CloseApplication));
      Save();
    }
  }

  public bool CloseApplication
  {
    get => _settings.CloseBehavior == CloseBehavior.ExitApplication;
    set
    {
      if (!value)
      {
        return;
      }

      if (_settings.CloseBehavior == CloseBehavior.ExitApplication)
      {
        return;
      }

      _settings.CloseBehavior = CloseBehavior.ExitApplication;
      OnPropertyChanged();
      OnPropertyChanged(nameof(CloseToTray));
      Save();
    }
  }

  public string Language
  {
    get => _settings.Language;
    set
    {
      // Only an exact lowercase "en" selects English; anything else, including "EN" or null,
      // becomes "pl".
      var normalizedLanguage = value == "en" ? "en" : "pl";

      if (_settings.Language == normalizedLanguage)
      {
        return;
      }

      _settings.Language = normalizedLanguage;
      OnPropertyChanged();
      OnPropertyChanged(nameof(IsPolish));
      OnPropertyChanged(nameof(IsEnglish));
      Save();
    }
  }

  public bool IsPolish
  {
    get => Language == "pl";
    set
    {
      if (value)
      {
        Language = "pl";
      }
    }
  }

  public bool IsEnglish
  {
    get => Language == "en";
    set
    {
      if (value)
      {
        Language = "en";
      }
    }
  }

  /// <summary>
  /// Runs after every accepted change, so each toggle writes the settings once.
  /// </summary>
  void Save()
  {
    _settingsService.Save(_settings);
  }

  void OnPropertyChanged([CallerMemberName] string? propertyName = null)
  {
    PropertyChanged?.Invoke(
        this,
        new PropertyChangedEventArgs(propertyName));
  }
}
