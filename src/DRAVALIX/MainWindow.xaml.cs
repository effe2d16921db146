/*
 * Everything runs from a one-second DispatcherTimer: each tick pushes the hardware monitor's
 * readings into the sensor registry, tracks the foreground process as a game session fed by two
 * PresentMon queries, and refreshes the sensor list, overlay preview and overlay window. The
 * sensor registry and the appearance view model are handed to several view models, so they share
 * one state. Settings are loaded once in the constructor, passed to the settings and statistics
 * view models, and written back with sensor and overlay state when the window closes. A tray icon
 * stands in for the window while it is hidden.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DRAVALIX.Hardware;
using DRAVALIX.Models;
using DRAVALIX.PresentMon;
using DRAVALIX.Services;
using DRAVALIX.ViewModels;
using DRAVALIX.Views;
using Microsoft.Win32;

namespace DRAVALIX;

/// <summary>
/// The program's join: loads the settings, builds the views over their view models, reads the
/// sensors and the foreground game's frame rates once a second and shows or closes the overlay.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Entries under this per-user key start at sign-in; ApplyStartWithWindows writes or deletes
    /// the value named below.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DRAVALIX";

    /// <summary>
    /// How many of the latest frame times the average FPS and the fallback 1% low are taken over.
    /// </summary>
    private const int FrameTimeBufferSize = 1000;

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
    private readonly StatisticsService _statisticsService = new();
    private readonly StatisticsViewModel _statisticsViewModel;
    private readonly PresentMonManager _presentMon = new();
    /// <summary>
    /// Rolling frame times of the current game only, cleared when a session begins and capped at
    /// FrameTimeBufferSize.
    /// </summary>
    private readonly List<double> _frameTimes = new();
    private readonly System.Windows.Forms.NotifyIcon _trayIcon = new() { Text = "DRAVALIX" };
    private PresentMonFrameQuery? _frameQuery;
    private PresentMonLowFpsQuery? _lowFpsQuery;
    /// <summary>
    /// Null while no game session is open; BeginGame sets it and EndGame clears it.
    /// </summary>
    private GameSessionStatistics? _game;
    /// <summary>
    /// Null while the overlay is closed, which is what OverlayButton_Click reads to decide the
    /// toggle.
    /// </summary>
    private OverlayWindow? _overlayWindow;
    /// <summary>
    /// Set only by the tray's exit item, so OnClosing lets that close through instead of hiding to
    /// the tray.
    /// </summary>
    private bool _isExiting;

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

        _statisticsViewModel = new StatisticsViewModel(_statisticsService, _settingsService, Settings);
        var settingsViewModel = new SettingsViewModel(Settings, _settingsService);
        settingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;

        // Indexes match the Tag of the navigation buttons.
        _views =
        [
            _startView,
            new SensorsView(_sensorsViewModel),
            new AppearanceView(_appearanceViewModel),
            new StatisticsView(_statisticsViewModel),
            new SettingsView(settingsViewModel),
            new InfoView()
        ];
        ViewHost.Content = _startView;

        _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        // The item's text starts empty and is filled from the TrayExit resource each time the
        // window hides to the tray.
        _trayIcon.ContextMenuStrip.Items.Add(string.Empty, null, (_, _) => ExitApplication());
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
                RestoreFromTray();
        };

        // PresentMon and the hardware monitor start before the timer, so the first tick finds them
        // ready.
        ApplyStartWithWindows();
        StartPresentMon();
        _hardwareMonitor.Start();
        _timer.Tick += Timer_Tick;
        _timer.Start();

        SetOverlayActive(Settings.Overlay.IsEnabled);

        if (Settings.StartMinimized)
        {
            WindowState = WindowState.Minimized;

            // Hidden only once the application has shown the window.
            if (Settings.MinimizeToTray)
                Loaded += (_, _) => HideToTray();
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        try
        {
            // Only this read is guarded; if it throws, the registry keeps its readings and the
            // game, view models and overlay still refresh.
            _sensorRegistry.UpdateHardware(_hardwareMonitor.Read());
        }
        catch
        {
            // A failed read keeps the last readings.
        }

        UpdateGame();

        _sensorsViewModel.Refresh();
        _overlayPreviewViewModel.Refresh(_sensorRegistry.AvailableSensors);
        _overlayWindow?.ForceTopmost();
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must be a string holding an index into _views (0 start through 5 info); anything
        // else throws.
        ViewHost.Content = _views[int.Parse((string)((Button)sender).Tag)];
    }

    private void OverlayButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles from the real state: enabled when no overlay is open, disabled when one is.
        Settings.Overlay.IsEnabled = _overlayWindow is null;
        SetOverlayActive(Settings.Overlay.IsEnabled);
    }

    private void SetOverlayActive(bool isActive)
    {
        // Both branches are guarded, so repeating a state neither opens a second overlay nor
        // closes a missing one; the labels below are set either way.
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
        else if (e.PropertyName == nameof(SettingsViewModel.StartWithWindows))
            ApplyStartWithWindows();
    }

    /// <summary>
    /// Without PresentMon the frame rates stay empty and the rest of the program runs.
    /// </summary>
    private void StartPresentMon()
    {
        try
        {
            _presentMon.Start();
            _frameQuery = new PresentMonFrameQuery(_presentMon.Session);
            _frameQuery.Register();
            _lowFpsQuery = new PresentMonLowFpsQuery(_presentMon.Session);
            _lowFpsQuery.Register();
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            _frameQuery = null;
            _lowFpsQuery = null;
            // Whichever step failed, both queries end up null, so TryReadFps returns false on
            // every tick.
            _presentMon.Stop();
        }
    }

    /// <summary>
    /// The game is the process of the foreground window, never this program. A game session ends
    /// when its process exits or another game takes its place.
    /// </summary>
    private void UpdateGame()
    {
        // A zero id and this program's own id both count as no game.
        GetWindowThreadProcessId(GetForegroundWindow(), out uint foregroundId);
        uint? gameId = foregroundId != 0 && foregroundId != Environment.ProcessId ? foregroundId : null;

        // Ending comes first so the same tick can begin the new session: with game 100 open and
        // process 200 in front, 100 is ended, then 200 begun.
        if (_game is not null && (HasExited(_game.ProcessId) || (gameId is not null && gameId != _game.ProcessId)))
            EndGame();

        if (gameId is uint id && _game is null)
            BeginGame(id);

        // Clears the frame readings when nothing qualifies as a game, when the session couldn't be
        // begun, or when no FPS could be read.
        if (gameId is null || _game is null || !TryReadFps(_game))
            _sensorRegistry.UpdatePresentMon(null, null);

        // With HideWhenGameInactive, the overlay hides only while nothing or this program is in
        // front, and shows again once another process is.
        _overlayWindow?.Visibility = Settings.Overlay.HideWhenGameInactive && gameId is null
            ? Visibility.Hidden
            : Visibility.Visible;
    }

    private void BeginGame(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            _game = new GameSessionStatistics { GameName = process.ProcessName, ProcessId = processId, StartedAt = DateTime.UtcNow };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process exited before it could be named.
            return;
        }

        // The new session starts with an empty buffer, so its averages hold none of the previous
        // game's frames.
        _frameTimes.Clear();

        try
        {
            if (_presentMon.IsRunning)
                _presentMon.Session.StartTracking(processId);
        }
        catch (InvalidOperationException)
        {
            // A process PresentMon can't track shows no frame rates.
        }
    }

    private bool TryReadFps(GameSessionStatistics game)
    {
        if (_frameQuery is null || _lowFpsQuery is null)
            return false;

        try
        {
            var (fps, onePercentLow) = _frameQuery.PollFps(game.ProcessId);
            _frameTimes.AddRange(_lowFpsQuery.ConsumeFrameTimes(game.ProcessId));
            // Trims from the oldest end: with 950 kept and 120 new, 1070 exceeds 1000, so the
            // first 70 are removed.
            if (_frameTimes.Count > FrameTimeBufferSize)
                _frameTimes.RemoveRange(0, _frameTimes.Count - FrameTimeBufferSize);

            var averageFps = PresentMonLowFpsQuery.CalculateAverageFps(_frameTimes);
            // The 1% low from PollFps is kept when present; only a null falls back to the buffer's
            // value.
            onePercentLow ??= PresentMonLowFpsQuery.CalculateOnePercentLow(_frameTimes);
            // Milliseconds per frame: 60 FPS gives 1000 / 60 ≈ 16.67; a null, zero or negative FPS
            // gives none, avoiding a division by zero.
            double? frameTime = fps is > 0 ? 1000 / fps : null;
            // Live values are pushed every tick, even during the delay before samples count.
            _sensorRegistry.UpdatePresentMon(fps, frameTime, averageFps, onePercentLow);

            // Samples are counted only once the game has run for the configured delay.
            if (fps is double value && DateTime.UtcNow - game.StartedAt >= TimeSpan.FromSeconds(Settings.FpsCountDelaySeconds))
                game.AddSample(value, onePercentLow);

            return true;
        }
        catch (InvalidOperationException)
        {
            // A failed query reports no FPS, and UpdateGame then clears the frame readings.
            return false;
        }
    }

    private void EndGame()
    {
        if (_game is null)
            return;

        try
        {
            // A failure to stop tracking is ignored, so the session is still finished and
            // recorded.
            _presentMon.Session.StopTracking(_game.ProcessId);
        }
        catch (InvalidOperationException)
        {
        }

        _game.Finish();

        if (Settings.IsStatisticsEnabled)
        {
            try
            {
                _statisticsService.AddSession(_game);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A statistics file that can't be read is kept; this session isn't recorded.
            }

            // Reloaded whether or not AddSession succeeded.
            _statisticsViewModel.Load();
        }

        // Cleared last, so UpdateGame can begin a new session on this same tick.
        _game = null;
    }

    private static bool HasExited(uint processId)
    {
        try
        {
            // A running process is only looked up and released; GetProcessById throws
            // ArgumentException once the id isn't running.
            Process.GetProcessById((int)processId).Dispose();
            return false;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    private void ApplyStartWithWindows()
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);

        // The path is quoted so one with spaces stays a single command; DeleteValue with false
        // tolerates a missing value.
        if (Settings.StartWithWindows)
            runKey.SetValue(RunValueName, $"\"{Environment.ProcessPath}\"");
        else
            runKey.DeleteValue(RunValueName, false);
    }

    private void HideToTray()
    {
        _trayIcon.ContextMenuStrip!.Items[0].Text = (string)FindResource("TrayExit");
        _trayIcon.Visible = true;
        Hide();
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        _trayIcon.Visible = false;
    }

    private void ExitApplication()
    {
        // Set before Close so OnClosing doesn't turn this close into hiding.
        _isExiting = true;
        Close();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        if (WindowState == WindowState.Minimized && Settings.MinimizeToTray)
            HideToTray();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing to the tray hides the window; the tray's Exit item closes it for real.
        if (!_isExiting && Settings.CloseBehavior == CloseBehavior.MinimizeToTray)
        {
            e.Cancel = true;
            HideToTray();
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer stops first so no tick runs during shutdown; EndGame then records any open
        // session before the queries and PresentMon are torn down.
        _timer.Stop();
        EndGame();
        _frameQuery?.Dispose();
        _lowFpsQuery?.Dispose();
        _presentMon.Stop();
        _trayIcon.Dispose();
        // Sensor and overlay state are copied into Settings before it is saved.
        Settings.SensorSettings = _sensorRegistry.SaveSettings();
        _appearanceViewModel.SaveToSettings(Settings.Overlay);
        _settingsService.Save(Settings);
        _hardwareMonitor.Dispose();
        base.OnClosed(e);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Only the out process id is used; the returned thread id is ignored.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
