/*
 * Keeps one string value under the current user's Run key: IsEnabled reports autostart as on only
 * when that value exists as a string, and Set writes the quoted launcher path or removes the
 * value.
 */
using Microsoft.Win32;

namespace ValleNor.Launcher.Services;

/// <summary>
/// The launcher's own autostart with Windows, under <c>HKCU\…\Run</c>.
/// A per-user key needs no administrator rights.
/// </summary>
public sealed class AutostartService
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ValleNorLauncher";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing key gives null, which yields false instead of an exception.
        return key?.GetValue(ValueName) is string;
    }

    public void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executable = Update.LauncherUpdater.CurrentExecutable
            ?? throw new InvalidOperationException("The path of the running launcher is unknown.");
        key.SetValue(ValueName, $"\"{executable}\"");
    }
}
