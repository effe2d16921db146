using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DRAVALIX.Hardware;
using DRAVALIX.Models;
using DRAVALIX.Services;
using DRAVALIX.ViewModels;
using DRAVALIX.Views;

namespace DRAVALIX;

/// <summary>
/// The program's join: loads the settings, builds the views over their view models, reads the
/// sensors once a second and shows or closes the overlay.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly LocalizationService _localizationService = new();
    private readonly SensorRegistry _sensorRegistry = new();
    private readonly HardwareMonitorService _hardwareMonitor = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly AppearanceViewModel _appearanceViewModel;
    private readonly SensorsViewModel _sensorsViewModel;
    private readonly OverlayPreviewViewModel _overlayPreviewViewModel;
    private readonly StartView _startView = new();
    private readonly UserControl[] _views;
    private OverlayWindow? _overlayWindow;

    public DravalixSettings Settings { get; }

    public MainWindow()
    {
        InitializeComponent();

        Settings = _settingsService.Load();
        _localizationService.ApplyLanguage(Settings.Language);
        // Applied before AppearanceViewModel is built, whose border brush starts from the theme.
        AppearanceView.ChangeTheme(Settings.Overlay.ThemeFile);
        _sensorRegistry.LoadSettings(Settings.SensorSettings);

        _appearanceViewModel = new AppearanceViewModel();
        _appearanceViewModel.LoadFromSettings(Settings.Overlay);
        _sensorsViewModel = new SensorsViewModel(_sensorRegistry, _appearanceViewModel);
        _overlayPreviewViewModel = new OverlayPreviewViewModel(_appearanceViewModel);

        var settingsViewModel = new SettingsViewModel(Settings, _settingsService);
        settingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;

        // Indexes match the Tag of the navigation buttons.
        _views =
        [
            _startView,
            new SensorsView(_sensorsViewModel),
            new AppearanceView(_appearanceViewModel),
            new StatisticsView(new StatisticsViewModel(new StatisticsService(), _settingsService, Settings)),
            new SettingsView(settingsViewModel),
            new InfoView()
        ];
        ViewHost.Content = _startView;

        _hardwareMonitor.Start();
        _timer.Tick += Timer_Tick;
        _timer.Start();

        SetOverlayActive(Settings.Overlay.IsEnabled);
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        try
        {
            _sensorRegistry.UpdateHardware(_hardwareMonitor.Read());
        }
        catch
        {
            // A failed read keeps the last readings.
        }

        _sensorsViewModel.Refresh();
        _overlayPreviewViewModel.Refresh(_sensorRegistry.AvailableSensors);
        _overlayWindow?.ForceTopmost();
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        ViewHost.Content = _views[int.Parse((string)((Button)sender).Tag)];
    }

    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
        Settings.Overlay.IsEnabled = _overlayWindow is null;
        SetOverlayActive(Settings.Overlay.IsEnabled);
    }

    private void SetOverlayActive(bool isActive)
    {
        if (isActive && _overlayWindow is null)
        {
            _overlayWindow = new OverlayWindow(_overlayPreviewViewModel);
            _overlayWindow.Show();
        }
        else if (!isActive && _overlayWindow is not null)
        {
            _overlayWindow.Close();
            _overlayWindow = null;
        }

        _startView.SetOverlayActive(isActive);
        OverlayButton.SetResourceReference(ContentProperty, isActive ? "StopOverlay" : "StartOverlay");
    }

    private void SettingsViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.Language))
            _localizationService.ApplyLanguage(Settings.Language);
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        Settings.SensorSettings = _sensorRegistry.SaveSettings();
        _appearanceViewModel.SaveToSettings(Settings.Overlay);
        _settingsService.Save(Settings);
        _hardwareMonitor.Dispose();
        base.OnClosed(e);
    }
}
