/*
 * Checks that settings and game-session statistics survive saving and loading as JSON files in a
 * per-test data folder, how missing or broken files are handled, how a session combines its FPS
 * samples, and that the settings view model saves on each change while keeping its close and
 * language choices consistent.
 */
using DRAVALIX.Models;
using DRAVALIX.Services;
using DRAVALIX.ViewModels;
using Xunit;

namespace DRAVALIX.Tests.App;

public class PersistenceTests
{
    /// <summary>
    /// No file, malformed JSON and a literal JSON null all give the defaults: Polish, a 60-second
    /// FPS delay and exit on close.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void SettingsService_GivesDefaults_ForMissingOrUnreadableFile(string? content)
    {
        using var folder = new DataFolder();
        var service = new SettingsService();
        if (content is not null)
            File.WriteAllText(folder.AppFile("settings.json"), content);

        var settings = service.Load();

        Assert.Equal(("pl", 60, CloseBehavior.ExitApplication), (settings.Language, settings.FpsCountDelaySeconds, settings.CloseBehavior));
    }

    [Fact]
    public void SettingsService_SavesAndLoads()
    {
        using var folder = new DataFolder();
        var service = new SettingsService();
        var settings = new DravalixSettings { Language = "en", CloseBehavior = CloseBehavior.MinimizeToTray };
        settings.SensorSettings["Fps"] = new OverlayItemSettings { Order = 4 };

        service.Save(settings);
        // A new service instance reads from the file, so the values cannot come from memory.
        var loaded = new SettingsService().Load();

        Assert.Equal(("en", CloseBehavior.MinimizeToTray, 4), (loaded.Language, loaded.CloseBehavior, loaded.SensorSettings["Fps"].Order));
    }

    [Fact]
    public void StatisticsService_AddsDeletesOneAndDeletesAll_AndKeepsAnUnreadableFile()
    {
        using var folder = new DataFolder();
        var service = new StatisticsService();
        Assert.Empty(service.Load());

        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var first = new GameSessionStatistics { GameName = "game", ProcessId = 1, StartedAt = start, EndedAt = start.AddMinutes(5) };
        var second = new GameSessionStatistics { GameName = "game", ProcessId = 2, StartedAt = start, EndedAt = start.AddMinutes(5) };
        // A broken statistics file reads as empty, yet AddSession throws instead of writing, and
        // the file keeps its old contents.
        File.WriteAllText(folder.AppFile("statistics.json"), "[{ broken");
        Assert.Empty(service.Load());
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => service.AddSession(first));
        Assert.Equal("[{ broken", File.ReadAllText(folder.AppFile("statistics.json")));

        // DeleteAllSessions clears even the broken file, after which adding works again.
        service.DeleteAllSessions();
        service.AddSession(first);
        service.AddSession(second);
        Assert.Equal(2, service.Load().Count);

        // Process id 3 matches nothing and removes nothing; a new object carrying the first
        // session's values removes it, so matching goes by value, not by reference.
        service.DeleteSession(new GameSessionStatistics { GameName = "game", ProcessId = 3, StartedAt = start, EndedAt = start.AddMinutes(5) });
        service.DeleteSession(new GameSessionStatistics { GameName = "game", ProcessId = 1, StartedAt = start, EndedAt = start.AddMinutes(5) });
        Assert.Equal(2u, Assert.Single(service.Load()).ProcessId);

        service.DeleteAllSessions();
        Assert.Empty(service.Load());
    }

    [Fact]
    public void GameSessionStatistics_AveragesValidSamples_AndKeepsTheFirstEnd()
    {
        // Samples with FPS 0 or NaN are dropped whole, lows included; the three left (100, 60, 80)
        // average to 80 with minimum 60 and maximum 100, and of their lows only the finite 50
        // counts, since null and infinity are skipped.
        var session = new GameSessionStatistics { StartedAt = DateTime.UtcNow };
        session.AddSample(100, 50);
        session.AddSample(0, 10);
        session.AddSample(double.NaN, 10);
        session.AddSample(60, null);
        session.AddSample(80, double.PositiveInfinity);

        Assert.Equal((3, 80d, 60d, 100d, 50d), (session.FpsSampleCount, session.AverageFps!.Value, session.MinimumFps!.Value, session.MaximumFps!.Value, session.AverageOnePercentLow!.Value));

        session.Finish();
        var ended = session.EndedAt;
        // A second Finish keeps the first end time.
        session.Finish();
        Assert.Equal(ended, session.EndedAt);
        Assert.True(session.Duration >= TimeSpan.Zero);
    }

    [Fact]
    public void SettingsViewModel_SavesEachChange_AndKeepsCloseToTrayBehindTheTray()
    {
        using var folder = new DataFolder();
        var settings = new DravalixSettings();
        var viewModel = new SettingsViewModel(settings, new SettingsService());
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Close to tray is refused while minimize to tray is off.
        viewModel.CloseToTray = true;
        Assert.False(viewModel.CloseToTray);

        viewModel.MinimizeToTray = true;
        viewModel.CloseToTray = true;
        Assert.Equal(CloseBehavior.MinimizeToTray, new SettingsService().Load().CloseBehavior);

        // Turning minimize to tray off falls back to closing the application and raises a change
        // notice for CanCloseToTray.
        viewModel.MinimizeToTray = false;
        Assert.True(viewModel.CloseApplication);
        Assert.Contains(nameof(SettingsViewModel.CanCloseToTray), changed);

        // Setting an unrelated option also saves, and the saved file holds the fallen-back close
        // behavior.
        viewModel.StartMinimized = true;
        var saved = new SettingsService().Load();
        Assert.Equal((CloseBehavior.ExitApplication, false, true), (saved.CloseBehavior, saved.MinimizeToTray, saved.StartMinimized));
    }

    /// <summary>
    /// Only the exact lowercase "en" is kept; "EN" and null become "pl", and the result is saved
    /// straight away.
    /// </summary>
    [Theory]
    [InlineData("en", "en")]
    [InlineData("EN", "pl")]
    [InlineData(null, "pl")]
    public void SettingsViewModel_NormalisesTheLanguage(string? requested, string expected)
    {
        using var folder = new DataFolder();
        var viewModel = new SettingsViewModel(new DravalixSettings { Language = "en" }, new SettingsService()) { IsPolish = true };

        viewModel.Language = requested!;

        Assert.Equal((expected, expected == "en"), (viewModel.Language, viewModel.IsEnglish));
        Assert.Equal(expected, new SettingsService().Load().Language);
    }
}
