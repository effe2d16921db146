/*
 * Persists game sessions as one indented JSON array in statistics.json, under a DRAVALIX folder in
 * the user's local application data, and creates the folder on construction. Every change rewrites
 * the whole file from a full list. Load returns an empty list on any failure, and
 * DeleteAllSessions removes the file, after which Load returns an empty list.
 */
using System.IO;
using System.Text.Json;
using DRAVALIX.Models;

namespace DRAVALIX.Services;

public sealed class StatisticsService
{
    private readonly string _filePath;

    private readonly JsonSerializerOptions _jsonOptions =
        new()
        {
            WriteIndented = true
        };

    public StatisticsService()
    {
        var applicationDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRAVALIX"
        );

        Directory.CreateDirectory(applicationDataDirectory);

        _filePath = Path.Combine(applicationDataDirectory, "statistics.json");
    }

    public List<GameSessionStatistics> Load()
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        // Any read or parse failure, including a corrupt file, is reported as no history rather
        // than as an exception.
        try
        {
            var json = File.ReadAllText(_filePath);

            return JsonSerializer.Deserialize<List<GameSessionStatistics>>(
                json,
                _jsonOptions
            ) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Read-modify-write of the whole file. A file that can't be read or parsed throws here and is
    /// left as it is, so a failed read never overwrites the stored history.
    /// </summary>
    public void AddSession(GameSessionStatistics session)
    {
        var sessions = File.Exists(_filePath)
            ? JsonSerializer.Deserialize<List<GameSessionStatistics>>(File.ReadAllText(_filePath), _jsonOptions) ?? []
            : [];
        sessions.Add(session);
        Save(sessions);
    }

    public void DeleteSession(GameSessionStatistics session)
    {
        var sessions = Load();

        // Matches by value on name, process ID, start and end rather than by reference; only the
        // first match is removed, so exact duplicates need one call each.
        var storedSession = sessions.FirstOrDefault(item =>
            item.GameName == session.GameName
            && item.ProcessId == session.ProcessId
            && item.StartedAt == session.StartedAt
            && item.EndedAt == session.EndedAt
        );

        // Also reached when Load failed and returned an empty list, so an unreadable file is never
        // rewritten here.
        if (storedSession is null)
        {
            return;
        }

        sessions.Remove(storedSession);
        Save(sessions);
    }

    public void DeleteAllSessions()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }

    private void Save(List<GameSessionStatistics> sessions)
    {
        var json = JsonSerializer.Serialize(
            sessions,
            _jsonOptions
        );

        File.WriteAllText(_filePath, json);
    }
}
