/*
 * Loads launcher settings from a JSON file and writes them back, creating defaults when the file
 * is missing or unreadable. LoadAsync saves through SaveAsync on every path, so a successful load
 * also rewrites the file in indented form.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using System.IO;
using System.Text.Json;

namespace ValleNor.Launcher.Services;

public sealed class SettingsService
{
    private readonly LoggingService _logger;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public SettingsService(LoggingService logger)
    {
        _logger = logger;
    }

    public async Task<LauncherSettingsModel> LoadAsync()
    {
        AppPaths.EnsureDirectories();

        if (!File.Exists(AppPaths.SettingsPath))
        {
            var defaults = new LauncherSettingsModel();
            await SaveAsync(defaults);
            _logger.Info("Settings file created with defaults.");
            return defaults;
        }

        try
        {
            var text = await File.ReadAllTextAsync(AppPaths.SettingsPath);
            // A file holding the JSON literal null deserializes to null, so it also yields
            // defaults.
            var loaded = JsonSerializer.Deserialize<LauncherSettingsModel>(text, _jsonOptions)
                         ?? new LauncherSettingsModel();

            _logger.Info("Settings loaded.");
            // This IOException is caught here so it cannot reach the outer handler, which would
            // replace values that loaded correctly with defaults.
            try
            {
                await SaveAsync(loaded);
            }
            catch (IOException exception)
            {
                // The loaded values stay good even when they cannot be written back right now.
                _logger.Warning($"Settings could not be rewritten: {exception.Message}");
            }

            return loaded;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            _logger.Error("Settings JSON is damaged. Defaults restored.", exception);
            var defaults = new LauncherSettingsModel();
            await SaveAsync(defaults);
            return defaults;
        }
    }

    public async Task SaveAsync(LauncherSettingsModel settings)
    {
        AppPaths.EnsureDirectories();
        // File.Create replaces any existing file content rather than appending to it.
        await using var stream = File.Create(AppPaths.SettingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, _jsonOptions);
        _logger.Info("Settings saved.");
    }
}
