/*
 * View model for the launcher's home page. It takes shared server, user, whitelist and game
 * catalog models and listens to their PropertyChanged events. On any change it re-raises its
 * readiness properties, which read straight from those models. The primary command picks one of
 * two launch paths by the selected catalog entry. Each path moves LauncherState to StartingGame
 * and reports progress through LauncherStatus. A null result returns the page to Ready and may
 * open the whitelist page, while success raises GameStarted. Navigation commands come from the
 * owner through HomeCommands and are only forwarded, except that Verify runs RefreshStatus and a
 * failed launch runs OpenWhitelist.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;

namespace ValleNor.Launcher.ViewModels;

public sealed record HomeCommands(
    ICommand OpenNews,
    ICommand OpenSettings,
    ICommand OpenGames,
    ICommand OpenServers,
    ICommand OpenWhitelist,
    ICommand RefreshStatus);

public sealed class HomePageViewModel : BaseViewModel
{
    /// <summary>
    /// Both the constructor and SetNews keep only the first three items, so a feed of 10 items
    /// shows 3.
    /// </summary>
    private const int HomeNewsCount = 3;

    private readonly GameLaunchService _gameLaunchService;
    private readonly Services.FiveM.FiveMClientService _fiveM;
    private readonly HomeCommands _commands;
    /// <summary>
    /// Set only by the constructor and by Refresh, so a client installed while the page is open
    /// shows up after Refresh or Verify.
    /// </summary>
    private bool _isFiveMInstalled;

    public HomePageViewModel(
        GameLaunchService gameLaunchService,
        Services.FiveM.FiveMClientService fiveM,
        ServerStatusModel server,
        UserModel user,
        WhitelistModel whitelist,
        GameCatalogModel catalog,
        IEnumerable<NewsItemModel> news,
        HomeCommands commands,
        Action<NewsItemModel> openNews)
    {
        _gameLaunchService = gameLaunchService;
        _fiveM = fiveM;
        _commands = commands;
        Server = server;
        User = user;
        Whitelist = whitelist;
        Catalog = catalog;
        // Holds just the one server passed in, so ServersCountText reads "1 сервер".
        Servers = [server];
        _isFiveMInstalled = fiveM.IsInstalled();
        // The readiness properties have no backing fields of their own, so any change on these
        // models has to re-raise them all.
        Server.PropertyChanged += (_, _) => RaiseReadinessChanged();
        User.PropertyChanged += (_, _) => RaiseReadinessChanged();
        Whitelist.PropertyChanged += (_, _) => RaiseReadinessChanged();
        // A change of selected game also changes PrimaryActionSubText, and IsReady through
        // IsDaysGoneSelected.
        Catalog.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PrimaryActionSubText));
            RaiseReadinessChanged();
        };
        News = new ObservableCollection<NewsItemModel>(news.Take(HomeNewsCount));
        // The view passes the clicked item as the parameter, and any value that is not a
        // NewsItemModel is ignored.
        OpenNewsCommand = new RelayCommand(parameter =>
        {
            if (parameter is NewsItemModel item)
            {
                openNews(item);
            }
        });
        PrimaryCommand = new AsyncRelayCommand(PlayAsync);
        OpenFiveMFolderCommand = new RelayCommand(OpenFiveMFolder);
        VerifyCommand = new RelayCommand(Verify);
    }

    public string Eyebrow => "Мультиплеерный мод";
    public string Title => "Days Gone";
    public string Subtitle => "Играйте с другими выжившими. Исследуйте мир, создавайте истории, которые не повторяются.";
    public string Version => "Версия " + LauncherInfo.VersionText;
    public string HeroImagePath => "pack://application:,,,/ValleNor.Launcher;component/Assets/Images/hero_artwork.jpg";
    public ServerStatusModel Server { get; }
    public ObservableCollection<ServerStatusModel> Servers { get; }
    public UserModel User { get; }
    public WhitelistModel Whitelist { get; }
    public ICommand OpenWhitelistCommand => _commands.OpenWhitelist;
    public GameCatalogModel Catalog { get; }
    public ObservableCollection<NewsItemModel> News { get; }
    public ICommand PrimaryCommand { get; }
    public ICommand OpenNewsCommand { get; }
    public ICommand NavigateNewsCommand => _commands.OpenNews;
    public ICommand NavigateSettingsCommand => _commands.OpenSettings;
    public ICommand NavigateGamesCommand => _commands.OpenGames;
    public ICommand NavigateServersCommand => _commands.OpenServers;
    public ICommand RefreshServersCommand => _commands.RefreshStatus;
    public ICommand OpenFiveMFolderCommand { get; }
    public ICommand VerifyCommand { get; }

    public bool IsStarting => LauncherState == LauncherState.StartingGame;

    public string PrimaryActionText => IsStarting ? "ЗАПУСК..." : "ЗАПУСТИТЬ";

    public string PrimaryActionIcon => "▶";

    public string PrimaryActionSubText => Catalog.Selected.Title;

    /// <summary>
    /// Only the count 1 gets the singular form, and any other count (0, 2, 5) gets "серверов".
    /// </summary>
    public string ServersCountText =>
        $"{Servers.Count} {(Servers.Count == 1 ? "сервер" : "серверов")}";

    public bool IsFiveMInstalled => _isFiveMInstalled;

    public bool IsAccountConfirmed => User.IsOnline;

    public bool IsServerReachable => Server.IsOnline;

    /// <summary>
    /// With the Days Gone entry selected, the FiveM install and server checks are skipped, but
    /// account and whitelist are always required. For example, Days Gone selected, FiveM missing,
    /// server offline, user online and whitelist passing gives true.
    /// </summary>
    public bool IsReady => (IsDaysGoneSelected || IsFiveMInstalled)
        && IsAccountConfirmed
        && (IsDaysGoneSelected || IsServerReachable)
        && Whitelist.Passes;

    public string ServerAddressText => GameLaunchService.ResolveAddress(Server.GameServerAddress);

    public string LaunchSummaryText =>
        $"Сервер: {ServerAddressText}   |   Аккаунт: {User.DisplayName}";

    /// <summary>
    /// Shows the folder of the default executable path, or the full path when GetDirectoryName
    /// returns null.
    /// </summary>
    public string FiveMPathText => !_isFiveMInstalled
        ? "FiveM не найден"
        : Path.GetDirectoryName(Services.FiveM.FiveMClientService.DefaultExecutablePath)
          ?? Services.FiveM.FiveMClientService.DefaultExecutablePath;

    /// <summary>
    /// The warning replaces the status only while idle, so during StartingGame the live progress
    /// text stays visible.
    /// </summary>
    public string ReadinessText => LauncherState == LauncherState.Ready && !IsReady
        ? "Требуется внимание"
        : LauncherStatus;

    public bool IsReadinessWarning => LauncherState == LauncherState.Ready && !IsReady;

    public void SetNews(IEnumerable<NewsItemModel> news)
    {
        News.ReplaceAll(news.Take(HomeNewsCount));
    }

    public LauncherState LauncherState
    {
        get;
        private set
        {
            // SetProperty returns false for an unchanged value, so dependents are raised only on a
            // real change.
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(ReadinessText));
                OnPropertyChanged(nameof(IsReadinessWarning));
                OnPropertyChanged(nameof(IsStarting));
                OnPropertyChanged(nameof(PrimaryActionText));
            }
        }
    } = LauncherState.Ready;

    public string LauncherStatus
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(ReadinessText));
            }
        }
    } = "Готов к запуску";

    public event Action? GameStarted;

    public void Refresh()
    {
        _isFiveMInstalled = _fiveM.IsInstalled();
        RaiseReadinessChanged();
    }

    private void Verify()
    {
        Refresh();
        _commands.RefreshStatus.Execute(null);
    }

    /// <summary>
    /// Every property derived from the models must be listed here, or the view will not update it.
    /// </summary>
    private void RaiseReadinessChanged()
    {
        OnPropertyChanged(nameof(IsFiveMInstalled));
        OnPropertyChanged(nameof(IsAccountConfirmed));
        OnPropertyChanged(nameof(IsServerReachable));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(ReadinessText));
        OnPropertyChanged(nameof(IsReadinessWarning));
        OnPropertyChanged(nameof(ServerAddressText));
        OnPropertyChanged(nameof(LaunchSummaryText));
        OnPropertyChanged(nameof(FiveMPathText));
    }

    private void OpenFiveMFolder()
    {
        var directory = Path.GetDirectoryName(Services.FiveM.FiveMClientService.DefaultExecutablePath);
        // Does nothing when the folder is absent. UseShellExecute lets the shell open a directory,
        // and the returned Process is disposed right away.
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        })?.Dispose();
    }

    private async Task PlayAsync()
    {
        if (IsDaysGoneSelected)
        {
            await PlayDaysGoneAsync();
            return;
        }

        // The state is set before the await so the button shows the starting text while the launch
        // runs.
        LauncherState = LauncherState.StartingGame;
        LauncherStatus = "Получение пропуска на сервер...";
        var address = await _gameLaunchService.LaunchFiveMAsync(Server.GameServerAddress);
        // A null address means the launch failed. The page goes back to Ready, and the whitelist
        // page opens only if the whitelist needs attention.
        if (address is null)
        {
            SetReady();
            if (Whitelist.NeedsAttention)
            {
                _commands.OpenWhitelist.Execute(null);
            }

            return;
        }

        // On success the state stays StartingGame, and only SetReady returns it to Ready.
        LauncherStatus = $"FiveM запущен — подключение к {address}";
        GameStarted?.Invoke();
    }

    /// <summary>
    /// When this is left null, the Days Gone path returns without changing state, so the primary
    /// command does nothing.
    /// </summary>
    public Services.DaysGone.DaysGoneLaunchService? DaysGoneLauncher { get; set; }

    /// <summary>
    /// The selection is matched by the catalog id string, not by title.
    /// </summary>
    public bool IsDaysGoneSelected => Catalog.Selected.Id == "days-gone";

    private async Task PlayDaysGoneAsync()
    {
        if (DaysGoneLauncher is null)
        {
            return;
        }

        LauncherState = LauncherState.StartingGame;
        LauncherStatus = "Подготовка Days Gone...";
        // The callback passes each progress message from the launcher into LauncherStatus.
        var address = await DaysGoneLauncher.LaunchAsync(
            Services.DaysGone.DaysGoneServer.Resolve(), status => LauncherStatus = status);
        if (address is null)
        {
            SetReady();
            if (Whitelist.NeedsAttention)
            {
                _commands.OpenWhitelist.Execute(null);
            }

            return;
        }

        LauncherStatus = $"Days Gone запущен — сервер {address}";
        GameStarted?.Invoke();
    }

    /// <summary>
    /// Resets state and status together, and it is public so that callers outside this class can
    /// return the page to Ready.
    /// </summary>
    public void SetReady()
    {
        LauncherState = LauncherState.Ready;
        LauncherStatus = "Готов к запуску";
    }
}
