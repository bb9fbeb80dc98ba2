/*
 * Holds the signed-in account for display, with guest defaults while signed out. SignIn and
 * SignOut set every field together and then raise a single change notice covering all properties.
 */
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>The signed-in account as the screens show it; offline when the site could not confirm the session.</summary>
public sealed class UserModel : BaseViewModel
{
    public string? UserId { get; private set; }
    public string DisplayName { get; private set; } = "Гость";
    public string Role { get; private set; } = "USER";
    public bool IsSignedIn { get; private set; }
    public bool IsOnline { get; private set; }
    /// <summary>
    /// Being signed out takes precedence, so a guest reads "Не выполнен вход" whatever IsOnline
    /// holds.
    /// </summary>
    public string StatusText => !IsSignedIn ? "Не выполнен вход" : IsOnline ? "В сети" : "Не в сети: сайт недоступен";

    public void SignIn(string id, string name, string role, bool online)
    {
        UserId = id;
        DisplayName = name;
        Role = role;
        IsOnline = online;
        IsSignedIn = true;
        // The empty name tells bindings that every property, StatusText included, may have
        // changed.
        OnPropertyChanged(string.Empty);
    }

    public void SignOut()
    {
        UserId = null;
        DisplayName = "Гость";
        Role = "USER";
        IsOnline = false;
        IsSignedIn = false;
        OnPropertyChanged(string.Empty);
    }
}
