/*
 * Holds the launcher's saved preferences, with the defaults a fresh settings file starts from.
 */
namespace ValleNor.Launcher.Models;

/// <summary>The launcher's settings as stored in settings.json.</summary>
public sealed class LauncherSettingsModel
{
    public double InterfaceScale { get; set; } = 1.0;
    public bool AnimationsEnabled { get; set; } = true;
    public string StartPage { get; set; } = "Home";
    public bool MinimizeOnLaunch { get; set; }
    public bool DiscordPresence { get; set; } = true;
    /// <summary>
    /// The window size stays null until one has been remembered.
    /// </summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
