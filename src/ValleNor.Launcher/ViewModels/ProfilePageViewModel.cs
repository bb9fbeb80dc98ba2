/*
 * Presents the signed-in user's profile: character cards, total play time and last-played date,
 * with a four-way state the view binds to. Refreshes run the injected loader and capture a version
 * counter, so only the latest request may write results. A sign-in or sign-out on the shared user
 * bumps that counter, resets the panel and, on sign-in, starts a fresh load. Failures replace the
 * panel with an error only when no characters are already shown. The page also copies the user id
 * to the clipboard and opens the project site.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.Account;

namespace ValleNor.Launcher.ViewModels;

public sealed class ProfilePageViewModel : BaseViewModel
{
    private readonly Func<CancellationToken, Task<AccountCallResult<AccountProfile>>> _loadProfile;
    private readonly LoggingService _logger;
    private ProfileDataState _state;
    /// <summary>
    /// Incremented on each refresh and on each account change; a finished load applies its result
    /// only if the counter still equals the value it captured.
    /// </summary>
    private int _requestVersion;
    /// <summary>
    /// The last observed sign-in flag, so OnUserChanged can ignore property changes that don't flip
    /// it.
    /// </summary>
    private bool _wasSignedIn;

    public ProfilePageViewModel(
        UserModel user,
        ICommand logoutCommand,
        Func<CancellationToken, Task<AccountCallResult<AccountProfile>>> loadProfile,
        LoggingService logger)
    {
        User = user;
        LogoutCommand = logoutCommand;
        _loadProfile = loadProfile;
        _logger = logger;
        _wasSignedIn = user.IsSignedIn;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Follow sign-in and sign-out (including the login that lands
        // right after this page is constructed).
        User.PropertyChanged += (_, _) => OnUserChanged();

        CopyIdCommand = new RelayCommand(CopyId, () => User.UserId is not null);
        OpenSiteCommand = new RelayCommand(OpenSite);
    }

    public UserModel User { get; }
    public ICommand RefreshCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand CopyIdCommand { get; }
    public ICommand OpenSiteCommand { get; }
    public string LauncherVersion => $"Лаунчер {LauncherInfo.VersionText}";

    public ObservableCollection<CharacterCardModel> Characters { get; } = new();

    public ProfileDataState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(HasCharacters));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsUnavailable));
        }
    }

    public bool IsLoading => State == ProfileDataState.Loading;
    public bool HasCharacters => State == ProfileDataState.Loaded;
    public bool IsEmpty => State == ProfileDataState.Empty;
    public bool IsUnavailable => State == ProfileDataState.Unavailable;

    private string _totalPlayTimeText = "—";
    public string TotalPlayTimeText { get => _totalPlayTimeText; private set => SetProperty(ref _totalPlayTimeText, value); }

    private string _lastPlayedText = "—";
    public string LastPlayedText { get => _lastPlayedText; private set => SetProperty(ref _lastPlayedText, value); }

    private string _unavailableText = string.Empty;
    public string UnavailableText { get => _unavailableText; private set => SetProperty(ref _unavailableText, value); }

    public async Task RefreshAsync()
    {
        // Signed-out users get no load, and the state is left as it is.
        if (!User.IsSignedIn) return;

        var version = ++_requestVersion;
        // Only the error panel is swapped for the spinner; a loaded or empty panel stays visible
        // while the refresh runs.
        if (State == ProfileDataState.Unavailable) State = ProfileDataState.Loading;

        try
        {
            // No cancellation is used; stale results are dropped by the version check below
            // instead.
            var result = await _loadProfile(CancellationToken.None);
            // Example: refresh A takes version 1 and refresh B takes 2. If A finishes after B has
            // started, 1 != 2 and A's result is dropped.
            if (version != _requestVersion) return;
            Apply(result);
        }
        catch (Exception exception)
        {
            _logger.Error("Profile refresh failed.", exception);
            // Failures are logged for every request, but only the latest request may show an
            // error.
            if (version == _requestVersion) Fail("Не удалось загрузить данные профиля.");
        }
    }

    private void Apply(AccountCallResult<AccountProfile> result)
    {
        // Any status other than Ok is treated as a failure, using the returned message when there
        // is one.
        if (result.Status != AccountCallStatus.Ok)
        {
            Fail(result.Message ?? "Не удалось загрузить данные профиля.");
            return;
        }

        var profile = result.Value;
        // A null profile or a null character list yields an empty collection, which leads to the
        // Empty state.
        Characters.ReplaceAll((profile?.Characters ?? Array.Empty<CharacterSummary>())
            .Select(CharacterCardModel.From));
        TotalPlayTimeText = profile is null ? "—" : CharacterCardModel.PlayTime(profile.TotalPlayMinutes);
        LastPlayedText = CharacterCardModel.DateText(profile?.LastPlayedAt);
        // State follows the card count, so a profile with no characters shows Empty rather than
        // Loaded.
        State = Characters.Count > 0 ? ProfileDataState.Loaded : ProfileDataState.Empty;
    }

    private void Fail(string message)
    {
        // A transient failure must not wipe data that was already on screen.
        if (Characters.Count > 0) return;
        UnavailableText = message;
        State = ProfileDataState.Unavailable;
    }

    /// <summary>Reacts to a sign-in or sign-out of the shared user.</summary>
    private void OnUserChanged()
    {
        // User raises PropertyChanged for any of its properties; only a flip of IsSignedIn is
        // handled here.
        if (User.IsSignedIn == _wasSignedIn) return;
        _wasSignedIn = User.IsSignedIn;

        // Invalidate any load still in flight for the previous account, so its
        // result cannot land on the new account's panel.
        _requestVersion++;
        Characters.Clear();
        TotalPlayTimeText = "—";
        LastPlayedText = "—";
        // After a sign-out no refresh runs, so the panel stays in Loading until the next sign-in.
        State = ProfileDataState.Loading;
        // The task is not awaited; RefreshAsync catches its own exceptions and logs them.
        if (_wasSignedIn) _ = RefreshAsync();
    }

    private string _copyStatus = string.Empty;
    public string CopyStatus { get => _copyStatus; private set => SetProperty(ref _copyStatus, value); }

    private void CopyId()
    {
        try
        {
            // A null id would be copied as an empty string, though the command's CanExecute
            // prevents that when it runs through the command.
            Clipboard.SetText(User.UserId ?? string.Empty);
            CopyStatus = "ID скопирован";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard was busy; the account id must not be lost silently.
            CopyStatus = "Не удалось скопировать";
        }
    }

    /// <summary>
    /// Runs through the shell so the system's default handler opens the address.
    /// </summary>
    private static void OpenSite() => Process.Start(
        new ProcessStartInfo("https://gameproject.example/") { UseShellExecute = true })?.Dispose();
}
