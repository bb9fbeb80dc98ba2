/*
 * Tests SettingsService against the real AppPaths.SettingsPath, so each test prepares the file
 * itself. A missing file is created with defaults, saved values round-trip, and a file cut off
 * partway through the JSON loads as defaults.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;

namespace ValleNor.Launcher.Tests;

public sealed class SettingsTests
{
    private readonly SettingsService _service = new(Shared.Logger);

    [Fact]
    public async Task MissingFileIsCreatedWithDefaults()
    {
        // With no file present, LoadAsync must write a new one as well as return scale 1.0, the
        // Home page and the switches turned on.
        File.Delete(AppPaths.SettingsPath);

        var settings = await _service.LoadAsync();

        Assert.True(File.Exists(AppPaths.SettingsPath));
        Assert.Equal(1.0, settings.InterfaceScale);
        Assert.True(settings.AnimationsEnabled);
        Assert.Equal("Home", settings.StartPage);
        Assert.True(settings.DiscordPresence);
    }

    [Fact]
    public async Task SavedValuesComeBack()
    {
        await _service.SaveAsync(new LauncherSettingsModel
        {
            InterfaceScale = 1.15,
            StartPage = "News",
            MinimizeOnLaunch = true,
            DiscordPresence = false,
            WindowWidth = 1400,
            WindowMaximized = true,
        });

        var settings = await _service.LoadAsync();

        Assert.Equal(1.15, settings.InterfaceScale);
        Assert.Equal("News", settings.StartPage);
        Assert.True(settings.MinimizeOnLaunch);
        Assert.False(settings.DiscordPresence);
        Assert.Equal(1400, settings.WindowWidth);
        // WindowHeight was left unset in the saved model and must come back null.
        Assert.Null(settings.WindowHeight);
        Assert.True(settings.WindowMaximized);
    }

    [Fact]
    public async Task DamagedFileGivesDefaults()
    {
        AppPaths.EnsureDirectories();
        // JSON cut off after a property name cannot be parsed.
        await File.WriteAllTextAsync(AppPaths.SettingsPath, "{ \"InterfaceScale\": ");

        var settings = await _service.LoadAsync();

        Assert.Equal(1.0, settings.InterfaceScale);
        Assert.Equal("Home", settings.StartPage);
    }
}
