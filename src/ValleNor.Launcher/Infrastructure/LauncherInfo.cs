namespace ValleNor.Launcher.Infrastructure;

public static class LauncherInfo
{
    /// <summary>The running launcher's version, from its assembly.</summary>
    public static Version Version { get; } = typeof(LauncherInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public static string VersionText => $"{Version.Major}.{Version.Minor}.{Version.Build}";
}
