namespace ValleNor.Launcher.Infrastructure;

/// <summary>Where the launcher keeps its files: %LOCALAPPDATA%\ValleNor.</summary>
public static class AppPaths
{
    public static string LauncherDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValleNor");

    public static string LogsDirectory => Path.Combine(LauncherDirectory, "logs");

    public static string SettingsPath => Path.Combine(LauncherDirectory, "settings.json");

    /// <summary>The installed dgmp client and the prepared copy of Days Gone.</summary>
    public static string DgmpDirectory => Path.Combine(LauncherDirectory, "dgmp");

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(LauncherDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
