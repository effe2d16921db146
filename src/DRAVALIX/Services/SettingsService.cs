/*
 * Persists DravalixSettings as indented JSON in settings.json, inside a DRAVALIX folder under the
 * user's local application data, and falls back to defaults whenever that file can't be used.
 */
using System.IO;
using System.Text.Json;
using DRAVALIX.Models;

namespace DRAVALIX.Services
{
    public sealed class SettingsService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        private readonly string _settingsFilePath;

        public SettingsService()
        {
            var appDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DRAVALIX");
            // Created up front so Save can write without checking for the folder; the call does
            // nothing if the folder already exists.
            Directory.CreateDirectory(appDir);
            _settingsFilePath = Path.Combine(appDir, "settings.json");
        }

        public DravalixSettings Load()
        {
            if (!File.Exists(_settingsFilePath))
            {
                return new DravalixSettings();
            }

            try
            {
                var json = File.ReadAllText(_settingsFilePath);
                // A file that holds JSON null deserializes to null, which also yields defaults.
                return JsonSerializer.Deserialize<DravalixSettings>(json, JsonOptions) ?? new DravalixSettings();
            }
            catch
            {
                // Any read or parse error is swallowed, so a damaged file is treated like a
                // missing one.
                return new DravalixSettings();
            }
        }

        public void Save(DravalixSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            var json = JsonSerializer.Serialize(settings, JsonOptions);
            // Overwrites the whole file; I/O errors here are not caught and reach the caller.
            File.WriteAllText(_settingsFilePath, json);
        }
    }
}
