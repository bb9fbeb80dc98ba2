using System.Runtime.InteropServices;
using System.Text;

namespace ValleNor.Launcher.Services;

/// <summary>
/// Everything someone needs to report a problem, gathered in one place so the player pastes one
/// message instead of answering a round of questions.
///
/// Deliberately excludes the sign-in key, the join ticket, the FiveM token, the folder where
/// sign-in is kept and the full installation path (it contains the Windows user name).
/// </summary>
public static class DiagnosticsReport
{
    public static string Build(
        string launcherVersion,
        bool fiveMInstalled,
        string serverAddress,
        string serverStatus,
        string players,
        bool signedIn,
        string updateText)
    {
        var text = new StringBuilder();
        text.AppendLine($"ValleNor Launcher {launcherVersion}");
        text.AppendLine($"Система: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        text.AppendLine($"Среда: {RuntimeInformation.FrameworkDescription}");
        text.AppendLine($"FiveM: {(fiveMInstalled ? "установлен" : "не найден")}");
        text.AppendLine($"Сервер: {serverAddress} — {serverStatus}, игроки {players}");
        text.AppendLine($"Аккаунт: {(signedIn ? "вход выполнен" : "не выполнен")}");
        text.AppendLine($"Обновления: {updateText}");
        return text.ToString().TrimEnd();
    }
}
