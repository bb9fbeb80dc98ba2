using ValleNor.Launcher.Services;

namespace ValleNor.Launcher.Tests;

/// <summary>One logger for every test: they all write to the same daily log file.</summary>
internal static class Shared
{
    public static LoggingService Logger { get; } = new();

    /// <summary>Waits up to ten seconds for a condition that a background task makes true.</summary>
    public static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        // 100 checks, 100 ms apart, make the ten seconds. The condition is read once more after
        // the last delay.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        return condition();
    }
}
