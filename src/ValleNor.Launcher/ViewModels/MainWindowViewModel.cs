/*
 * Builds the launcher's main window state: the constructor creates the logging, settings, account,
 * game-launch and update services, hands them to the page view models, registers the pages under
 * string keys with the navigation service and starts background loops for server status and news.
 * Commands call NavigateTo with a key, and OnNavigated swaps CurrentPage, marks the matching
 * sidebar item active and refreshes Home, Profile, Whitelist or Settings when one of them opens.
 * Changes to the shared UserModel drive the login overlay and a whitelist check when the user
 * becomes signed in. The window is driven through events for minimize, maximize, close and
 * interface scale, and the class also runs the manual refresh and the launcher self-update flow.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.Services.DaysGone;
using ValleNor.Launcher.Services.Discord;
using ValleNor.Launcher.Services.FiveM;
using ValleNor.Launcher.Services.Site;
using ValleNor.Launcher.Services.Update;

namespace ValleNor.Launcher.ViewModels;

public sealed class MainWindowViewModel : BaseViewModel
{
    private readonly NavigationService _navigationService;
    private readonly LauncherDialogService _dialogService;
    private readonly LoggingService _logger;
    private readonly ServerStatusMonitor _statusMonitor;
    private readonly RefreshLoop _newsRefresh;
    private readonly NewsService _newsService;
    private readonly LauncherUpdater _updater;
    private readonly SettingsService _settingsService;
    private readonly AccountService _accounts;
    private readonly DiscordPresence _discord;
    private static readonly TimeSpan MinNewsRefreshGap = TimeSpan.FromMinutes(1);

    private BaseViewModel _currentPage;
    private bool _isProfileMenuOpen;
    /// <summary>
    /// Starts from the running version; the status monitor receives this same instance, and
    /// UpdateAsync later reads its DownloadUrl and LatestVersion.
    /// </summary>
    public LauncherUpdateModel Update { get; } = new(LauncherInfo.Version);

    /// <summary>
    /// Keys must match those passed to NavigationService.Register, because OnNavigated sets
    /// IsActive by comparing Key. Home starts active to match _currentPage. "Whitelist" has no item
    /// here, so navigating there leaves every item inactive.
    /// </summary>
    public IReadOnlyList<NavigationItemModel> NavigationItems { get; } =
    [
        new NavigationItemModel("Home", "Главная", "\uE80F") { IsActive = true },
        new NavigationItemModel("Games", "Выбор игры", "\uE7FC"),
        new NavigationItemModel("Servers", "Серверы", "\uE14C"),
        new NavigationItemModel("Account", "Аккаунт", "\uE77B"),
        new NavigationItemModel("Settings", "Настройки", "\uE713"),
        new NavigationItemModel("Instructions", "Инструкция", "\uE8A5"),
        new NavigationItemModel("News", "Новости", "\uEA8F"),
    ];

    public MainWindowViewModel()
    {
        // Runs before the logger and settings service are created.
        AppPaths.EnsureDirectories();

        _logger = new LoggingService();
        _dialogService = new LauncherDialogService();
        _navigationService = new NavigationService();

        _settingsService = new SettingsService(_logger);
        _newsService = new NewsService(_logger);

        Toast = new ToastModel();
        User = new UserModel();
        var whitelist = new WhitelistModel();
        // Captured by the handler below to hold the previous IsSignedIn value. The handler runs on
        // any User property change, so without this each change while signed in would start
        // another whitelist check.
        var wasSignedIn = false;
        User.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsLoginVisible));

            // Fires only on the offline -> signed-in transition, which covers
            // both a fresh login and restoring a stored session on startup.
            if (User.IsSignedIn && !wasSignedIn)
            {
                // RunBackgroundAsync catches and logs any exception, so a failed check only
                // produces a log entry.
                RunBackgroundAsync(
                    async ct =>
                    {
                        await _accounts.RefreshWhitelistAsync(ct);
                    },
                    "Whitelist check");
            }

            wasSignedIn = User.IsSignedIn;
        };

        _accounts = new AccountService(
            new SiteAccountClient(),
            new LauncherTokenStore(_logger),
            User,
            whitelist,
            _logger);

        var fiveMClient = new FiveMClientService(_logger);
        var gameLauncher = new GameLaunchService(
            fiveMClient,
            _accounts,
            new JoinTicketHandoff(_logger),
            _dialogService,
            _logger);

        _logger.Info("Launcher startup.");

        _updater = new LauncherUpdater(_logger);
        LauncherUpdater.CleanupAfterUpdate(_logger);

        // Settings are read synchronously, so the pages are built with the
        // real values from the start.
        Settings = Task.Run(async () => await _settingsService.LoadAsync())
                       .GetAwaiter()
                       .GetResult();
        Reveal.Enabled = Settings.AnimationsEnabled;
        Server = new ServerStatusModel();
        LoginPage = new LoginViewModel(_accounts, _logger);

        // Read synchronously for the same reason as the settings, so the home and news pages get
        // items at construction; the site fetch later replaces them through SetNews.
        var newsItems = Task.Run(async () => await _newsService.LoadLocalAsync()).GetAwaiter().GetResult();

        NavigateCommand = new RelayCommand(parameter =>
        {
            // A null parameter falls back to "Home".
            var key = parameter?.ToString() ?? "Home";

            // Leaving the news page closes an open article, so coming back shows
            // the list instead of the single article that was last opened.
            if (key == "News")
            {
                NewsPage.CloseArticle();
            }

            _navigationService.NavigateTo(key);
        });
        OpenProfileCommand = new RelayCommand(OpenProfile);
        // Logging out signs the session out, so the menu closes with it — its
        // body is bound to User.IsSignedIn and would otherwise flip empty.
        LogoutCommand = new AsyncRelayCommand(async () =>
        {
            IsProfileMenuOpen = false;
            await _accounts.LogoutAsync();
        });
        // ...and "Настройки" navigates away as well, so neither path leaves the
        // flyout hanging over whatever page it reveals.
        OpenSettingsCommand = new RelayCommand(() =>
        {
            IsProfileMenuOpen = false;
            _navigationService.NavigateTo("Settings");
        });
        OpenUpdateCommand = new AsyncRelayCommand(UpdateAsync);
        MinimizeCommand = new RelayCommand(() => MinimizeRequested?.Invoke());
        ToggleMaximizeCommand = new RelayCommand(() => ToggleMaximizeRequested?.Invoke());
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());

        // Catalog messages surface as toasts through Notify.
        var gameCatalog = new GameCatalogModel { Notify = Toast.Show };

        // The six commands are built once and shared; RefreshStatus from this set is also handed
        // to the news, servers and settings pages.
        var homeCommands = new HomeCommands(
            new RelayCommand(() => _navigationService.NavigateTo("News")),
            new RelayCommand(() => _navigationService.NavigateTo("Settings")),
            new RelayCommand(() => _navigationService.NavigateTo("Games")),
            new RelayCommand(() => _navigationService.NavigateTo("Servers")),
            new RelayCommand(() => _navigationService.NavigateTo("Whitelist")),
            new AsyncRelayCommand(RefreshAllAsync));

        HomePage = new HomePageViewModel(
            gameLauncher,
            fiveMClient,
            Server,
            User,
            whitelist,
            gameCatalog,
            newsItems,
            homeCommands,
            OpenNewsDetails);

        // Assigned after HomePage exists, since it is set through a property rather than the
        // constructor.
        var daysGoneLauncher = new DaysGoneLaunchService(_accounts, _dialogService, _logger);
        HomePage.DaysGoneLauncher = daysGoneLauncher;

        _discord = new DiscordPresence("YOUR_DISCORD_APPLICATION_ID", _logger)
        {
            Enabled = Settings.DiscordPresence,
        };
        _discord.ShowLauncher();

        // Discord presence switches to the playing state on start and back to the launcher state
        // when the game exits.
        daysGoneLauncher.GameStarted += _discord.ShowPlaying;
        daysGoneLauncher.GameExited += _discord.ShowLauncher;
        InstructionsPage = new InstructionsPageViewModel();
        WhitelistPage = new WhitelistPageViewModel(_accounts, whitelist, Toast.Show);
        // The page gets a delegate instead of AccountService, so profile loading reaches the
        // account layer only through GetProfileAsync.
        ProfilePage = new ProfilePageViewModel(
            User,
            LogoutCommand,
            cancellationToken => _accounts.GetProfileAsync(cancellationToken),
            _logger);
        NewsPage = new NewsPageViewModel(newsItems, homeCommands.RefreshStatus);
        ServersPage = new ServersPageViewModel(
            Server, homeCommands.RefreshStatus, HomePage.PrimaryCommand, Toast.Show);

        // Needs HomePage and ServersPage, so those must be constructed before this line.
        GamesPage = new GamesPageViewModel(gameCatalog, Server, HomePage, ServersPage);

        // The last two arguments let the settings page raise InterfaceScaleChanged and switch
        // Discord presence on or off while the launcher runs.
        SettingsPage = new SettingsPageViewModel(
            _settingsService,
            Settings,
            Server,
            User,
            Update,
            fiveMClient,
            _logger,
            homeCommands.RefreshStatus,
            OpenUpdateCommand,
            LogoutCommand,
            Toast.Show,
            () => InterfaceScaleChanged?.Invoke(),
            enabled => _discord.Enabled = enabled);

        HomePage.GameStarted += () =>
        {
            // Read each time the event fires rather than once at startup.
            if (Settings.MinimizeOnLaunch)
            {
                MinimizeRequested?.Invoke();
            }
        };
        // Set through the field, so no PropertyChanged is raised while the window is still being
        // built.
        _currentPage = HomePage;

        _navigationService.Register("Home", HomePage);
        _navigationService.Register("Games", GamesPage);
        _navigationService.Register("Whitelist", WhitelistPage);
        _navigationService.Register("Account", ProfilePage);
        _navigationService.Register("News", NewsPage);
        _navigationService.Register("Instructions", InstructionsPage);
        _navigationService.Register("Servers", ServersPage);
        _navigationService.Register("Settings", SettingsPage);
        // Subscribed after all pages are registered and before the start-page navigation below, so
        // that navigation reaches OnNavigated and sets CurrentPage.
        _navigationService.Navigated += OnNavigated;

        // Only a start page that still exists is opened — an unknown key leaves
        // the launcher on the home page.
        if (Settings.StartPage != "Home"
            && SettingsPageViewModel.StartPages.Any(option => option.Key == Settings.StartPage))
        {
            // For example, a saved StartPage of "News" opens the news page, provided StartPages
            // lists a "News" option.
            _navigationService.NavigateTo(Settings.StartPage);
        }

        // Writes into the shared Server and Update models that the pages already hold.
        _statusMonitor = new ServerStatusMonitor(
            new SiteStatusService(SiteDefaults.Endpoint("api/launcher/status"), _logger),
            Server,
            Update,
            SiteDefaults.StatusRefreshInterval);

        // A null result means the fetch did not reach the site; the items on screen stay. Both
        // pages receive the same fetched list.
        _newsRefresh = new RefreshLoop(async cancellationToken =>
        {
            var fetched = await _newsService.FetchFromSiteAsync(cancellationToken);

            if (fetched is null)
            {
                return;
            }

            HomePage.SetNews(fetched);
            NewsPage.SetNews(fetched);
        }, SiteDefaults.NewsRefreshInterval, MinNewsRefreshGap);

        // These loops get CancellationToken.None from RunBackgroundAsync, so nothing here stops
        // them; a failure ends a loop with an error log.
        RunBackgroundAsync(_statusMonitor.RunAsync, "Server status monitor");
        RunBackgroundAsync(_newsRefresh.RunAsync, "News refresh");
        // Runs last, once every page and monitor exists; LoginPage keeps its form hidden until the
        // session restore finishes.
        _ = InitializeStartupAsync();
    }

    /// <summary>
    /// Runs a long-lived or one-off job with CancellationToken.None and logs any exception under
    /// the given name instead of letting it escape.
    /// </summary>
    private async Task RunBackgroundAsync(Func<CancellationToken, Task> run, string name)
    {
        try
        {
            await run(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.Error($"{name} stopped.", ex);
        }
    }

    public event Action? MinimizeRequested;
    public event Action? ToggleMaximizeRequested;
    public event Action? CloseRequested;
    public event Action? InterfaceScaleChanged;

    public UserModel User { get; }
    public ToastModel Toast { get; }
    public LoginViewModel LoginPage { get; }
    public bool IsLoginVisible => !User.IsSignedIn;
    public ServerStatusModel Server { get; }
    public ICommand OpenUpdateCommand { get; }
    public LauncherSettingsModel Settings { get; }
    public HomePageViewModel HomePage { get; }
    public NewsPageViewModel NewsPage { get; }
    public ServersPageViewModel ServersPage { get; }
    public GamesPageViewModel GamesPage { get; }
    public InstructionsPageViewModel InstructionsPage { get; }
    public ProfilePageViewModel ProfilePage { get; }
    public WhitelistPageViewModel WhitelistPage { get; }
    public SettingsPageViewModel SettingsPage { get; }

    public BaseViewModel CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    public ICommand NavigateCommand { get; }
    public ICommand OpenProfileCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand MinimizeCommand { get; }
    public ICommand ToggleMaximizeCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsProfileMenuOpen
    {
        get => _isProfileMenuOpen;
        set => SetProperty(ref _isProfileMenuOpen, value);
    }

    /// <summary>
    /// Reads the live window state instead of a stored field, so RefreshWindowStateIcon has to be
    /// called whenever the window is maximized or restored.
    /// </summary>
    public string WindowStateIcon =>
        Application.Current.MainWindow?.WindowState == WindowState.Maximized
            ? "\uE923"
            : "\uE922";

    /// <summary>
    /// Remembers the window size for the next launch.
    /// </summary>
    public void SaveWindowState(double width, double height, bool maximized)
    {
        // Stored on the same Settings instance the pages hold, then written out below.
        Settings.WindowWidth = width;
        Settings.WindowHeight = height;
        Settings.WindowMaximized = maximized;

        // Waits for the save, so the value is on disk before anything reads it back.
        try
        {
            // Only IOException and UnauthorizedAccessException are caught; any other exception
            // from the save reaches the caller.
            Task.Run(async () => await _settingsService.SaveAsync(Settings)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the saved window size is a reasonable trade against
            // aborting the whole shutdown over it.
            _logger.Warning($"Window size could not be saved: {ex.Message}");
        }
    }

    public void RefreshWindowStateIcon() => OnPropertyChanged(nameof(WindowStateIcon));

    /// <summary>
    /// Asks both loops to run early without awaiting them, unlike RefreshAllAsync, which awaits
    /// each step and reports the result.
    /// </summary>
    public void RefreshServerStatus()
    {
        _statusMonitor.RequestRefresh();
        _newsRefresh.RequestRefresh();
        HomePage.Refresh();
    }

    private async Task RefreshAllAsync()
    {
        try
        {
            // Status comes first so the toast below reads a fresh Server.StatusLabel and
            // Update.IsAvailable.
            await _statusMonitor.RefreshAsync();

            // Skip the whitelist when signed out entirely: a guest has no token
            // to authenticate with, so the call could only fail with "Sign in
            // first" even though nothing is wrong.
            if (User.IsSignedIn)
            {
                await _accounts.RefreshWhitelistAsync();
            }

            // null means this attempt did not reach the site; the cached items
            // already on screen stand unchanged in that case.
            var fetched = await _newsService.FetchFromSiteAsync();

            if (fetched is not null)
            {
                HomePage.SetNews(fetched);
                NewsPage.SetNews(fetched);
            }

            HomePage.Refresh();
            // "Нет связи" wins over an available update: if the status is unreachable the toast
            // reports that, even when Update.IsAvailable is true.
            Toast.Show(Server.StatusLabel == "Нет связи"
                ? "Нет связи с сайтом проекта"
                : Update.IsAvailable
                    ? "Статус обновлён. Доступна новая версия лаунчера"
                    : "Статус обновлён");
        }
        catch (Exception ex)
        {
            _logger.Error("Manual refresh failed.", ex);
            Toast.Show("Не удалось обновить данные");
        }
    }

    private async Task InitializeStartupAsync()
    {
        try
        {
            await LoginPage.RestoreAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Startup initialization failed.", ex);
        }
    }

    /// <summary>
    /// Called by NavigationService with the page registered under key.
    /// </summary>
    private void OnNavigated(BaseViewModel page, string key)
    {
        CurrentPage = page;

        foreach (var item in NavigationItems)
        {
            item.IsActive = item.Key == key;
        }

        // Only these four pages reload on open; the others show whatever state they already hold.
        if (ReferenceEquals(page, HomePage))
        {
            HomePage.Refresh();
        }
        else if (ReferenceEquals(page, ProfilePage))
        {
            ProfilePage.RefreshAsync();
        }
        else if (ReferenceEquals(page, WhitelistPage))
        {
            WhitelistPage.RefreshAsync();
        }
        else if (ReferenceEquals(page, SettingsPage))
        {
            SettingsPage.Refresh();
        }
    }

    /// <summary>
    /// Calls the navigation service directly rather than NavigateCommand, whose "News" path would
    /// close the article just opened.
    /// </summary>
    private void OpenNewsDetails(NewsItemModel news)
    {
        NewsPage.Open(news);
        _navigationService.NavigateTo("News");
    }

    private void OpenProfile()
    {
        // Closes the flyout before navigating so it does not stay over the profile page.
        IsProfileMenuOpen = false;
        _navigationService.NavigateTo("Account");
    }

    private async Task UpdateAsync()
    {
        // Does nothing until the status monitor has supplied both a download URL and a version.
        if (Update.DownloadUrl is null || Update.LatestVersion is not { } version)
        {
            return;
        }

        // Without self-update the download is opened in the browser instead.
        if (!LauncherUpdater.CanSelfUpdate)
        {
            OpenUpdateDownload();
            return;
        }

        // Blocks updating while HomePage reports a game start in progress, since the update ends
        // by closing the launcher.
        if (HomePage.IsStarting)
        {
            Toast.Show("Дождитесь запуска игры, затем обновите лаунчер");
            return;
        }

        if (!_dialogService.ShowConfirm(
            "Обновление лаунчера",
            $"Скачать и установить версию {version.Major}.{version.Minor}.{version.Build}? Лаунчер перезапустится.",
            "Обновить",
            "Отмена"))
        {
            return;
        }

        try
        {
            // Progress text and fraction go to Update; the bar starts at 0 and is set to 1 before
            // the restart.
            var progress = new Progress<UpdateProgress>(p => Update.Report(p.Text, p.Fraction));
            Update.Report("Загрузка 0%", 0);

            var root = await _updater.StageAsync(Update.DownloadUrl, version, progress);

            Update.Report("Перезапуск…", 1);

            _updater.InstallAndRestart(root);
            // Raised after InstallAndRestart returns, so the window closes only once installation
            // has been handed off.
            CloseRequested?.Invoke();
        }
        catch (Exception ex) when (ex is InvalidDataException
            or HttpRequestException
            or IOException
            or UnauthorizedAccessException
            or TaskCanceledException
            or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // Exceptions outside this filter are not caught here and reach the command.
            _logger.Error("Launcher update failed.", ex);

            // Says what actually went wrong instead of one catch-all sentence,
            // so a player can tell a network failure from a disk one.
            var reason = ex switch
            {
                UnauthorizedAccessException => "Нет прав на запись в папку лаунчера.",
                InvalidDataException or InvalidOperationException => ex.Message,
                _ => "Не удалось скачать обновление. Проверьте подключение к интернету.",
            };

            Update.Fail(reason);

            // The manual download offer follows every caught failure; declining leaves Update in
            // its failed state.
            if (_dialogService.ShowConfirm(
                "Не удалось обновить лаунчер",
                $"{reason}\n\nСкачать новую версию вручную?",
                "Скачать",
                "Закрыть"))
            {
                OpenUpdateDownload();
            }
        }
    }

    private void OpenUpdateDownload()
    {
        // Returns quietly when no download URL is known.
        if (Update.DownloadUrl is not { } url)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the system's default handler; a Win32Exception from
            // that is logged as a warning only.
            Process.Start(new ProcessStartInfo { FileName = url.AbsoluteUri, UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.Warning($"Could not open the launcher download: {ex.Message}");
        }
    }
}
