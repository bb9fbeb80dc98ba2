using System.Diagnostics;

namespace ValleNor.Launcher.Services.FiveM;

/// <summary>The FiveM client installed for the current user.</summary>
public sealed class FiveMClientService
{
    private readonly LoggingService _logger;

    public FiveMClientService(LoggingService logger)
    {
        _logger = logger;
    }

    public static string DefaultExecutablePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe");

    public bool IsInstalled() => File.Exists(DefaultExecutablePath);

    /// <summary>Opens <c>fivem://connect/host:port</c>; FiveM starts and joins that server.</summary>
    public void Connect(FiveMServerAddress address)
    {
        // Shell execution hands the link to whichever program registered the scheme. The returned
        // process handle, if any, is disposed at once because nothing uses it.
        Process.Start(new ProcessStartInfo($"fivem://connect/{address}") { UseShellExecute = true })?.Dispose();
        _logger.Info($"FiveM started for {address}.");
    }
}
