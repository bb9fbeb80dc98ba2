/*
 * Backs the settings page. The constructor copies values from the shared launcher settings model
 * into backing fields. Each setter writes the new value back into that model and starts a
 * background save. Effects outside the model go through caller-supplied callbacks for notices,
 * scale changes and presence toggling, while autostart state lives in AutostartService. Changes on
 * the update model re-raise UpdateText and HasUpdate. Game-folder and server-address actions hand
 * off to the static GameLocation and DaysGoneServer helpers, and folder actions pass paths to the
 * shell.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.DaysGone;
using ValleNor.Launcher.Services.FiveM;

namespace ValleNor.Launcher.ViewModels;

/// <summary>One entry of the launcher scale choice.</summary>
public sealed record ScaleOption(string Label, double Value);

/// <summary>One screen the launcher can open on.</summary>
public sealed record StartPageOption(string Label, string Key);

public sealed class SettingsPageViewModel : BaseViewModel
{
    private readonly SettingsService _settingsService;
    private readonly LauncherSettingsModel _settings;
    private readonly ServerStatusModel _server;
    private readonly UserModel _user;
    private readonly FiveMClientService _fiveM;
    private readonly LoggingService _logger;
    private readonly Action<string> _notify;
    private readonly Action _scaleChanged;
    private readonly Action<bool> _discordPresenceChanged;
    /// <summary>
    /// This service is the source of truth for AutoStart; it is read in the constructor and again
    /// in Refresh.
    /// </summary>
    private readonly AutostartService _autostartService = new();
    /// <summary>
    /// The setters compare against these fields, not against _settings, so SetProperty's equality
    /// check alone decides whether a model write and a save happen.
    /// </summary>
    private bool _autoStart;
    private bool _minimizeOnLaunch;
    private bool _discordPresence;
    private bool _animations;
    private ScaleOption _scale;
    private StartPageOption _startPage;

    public SettingsPageViewModel(
        SettingsService settingsService,
        LauncherSettingsModel settings,
        ServerStatusModel server,
        UserModel user,
        LauncherUpdateModel update,
        FiveMClientService fiveM,
        LoggingService logger,
        ICommand refreshCommand,
        ICommand openUpdateCommand,
        ICommand logoutCommand,
        Action<string> notify,
        Action scaleChanged,
        Action<bool> discordPresenceChanged)
    {
        _settingsService = settingsService;
        _settings = settings;
        _server = server;
        _user = user;
        _fiveM = fiveM;
        _logger = logger;
        _notify = notify;
        _scaleChanged = scaleChanged;
        Update = update;
        OpenUpdateCommand = openUpdateCommand;
        LogoutCommand = logoutCommand;

        _animations = settings.AnimationsEnabled;
        // A missing or unknown saved key falls back to StartPages[0], so _startPage is never null.
        _startPage = StartPages.FirstOrDefault(option => option.Key == settings.StartPage) ?? StartPages[0];
        _minimizeOnLaunch = settings.MinimizeOnLaunch;
        _discordPresence = settings.DiscordPresence;
        _discordPresenceChanged = discordPresenceChanged;

        // Snaps the stored scale to the closest listed option without rewriting _settings. For
        // example, 1.2 picks 1.15 (distance 0.05) over 1.30 (distance 0.10).
        _scale = NearestScale(settings.InterfaceScale);
        // Reads the real system state rather than a saved flag, and access failures count as off.
        _autoStart = ReadAutostart();

        OpenLogsFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.LogsDirectory));
        OpenDataFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.LauncherDirectory));
        OpenFiveMFolderCommand = new RelayCommand(OpenFiveMFolder);
        ChooseDaysGoneCommand = new RelayCommand(ChooseDaysGone);
        AutoDetectDaysGoneCommand = new RelayCommand(AutoDetectDaysGone);
        OpenDaysGoneFolderCommand = new RelayCommand(OpenDaysGoneFolder);
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        ResetCommand = new AsyncRelayCommand(ResetAsync);
        ClearLogsCommand = new RelayCommand(ClearLogs);
        // UseShellExecute lets the shell open the address with its default handler. Any process
        // object returned is disposed at once.
        OpenSiteCommand = new RelayCommand(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://rp-portal.example/") { UseShellExecute = true })?.Dispose());
        CheckUpdatesCommand = refreshCommand;

        // Any property change on the update model re-raises both derived properties.
        Update.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(UpdateText));
            OnPropertyChanged(nameof(HasUpdate));
        };
    }

    public LauncherUpdateModel Update { get; }
    public ICommand OpenUpdateCommand { get; }
    public ICommand CheckUpdatesCommand { get; }
    public ICommand OpenLogsFolderCommand { get; }
    public ICommand OpenDataFolderCommand { get; }
    public ICommand OpenFiveMFolderCommand { get; }
    public ICommand ChooseDaysGoneCommand { get; }
    public ICommand AutoDetectDaysGoneCommand { get; }
    public ICommand OpenDaysGoneFolderCommand { get; }

    /// <summary>Where the launcher takes <c>DaysGone.exe</c> from.</summary>
    public string DaysGoneFolderText => GameLocation.Describe();

    /// <summary>The Days Gone server address. Empty means the default one.</summary>
    public string DaysGoneServerText
    {
        get => DaysGoneServer.SavedText;
        set
        {
            // TrySave validates and stores in one call. A false result only produces the error
            // notice showing the expected host:port form.
            if (!DaysGoneServer.TrySave(value))
            {
                _notify("Адрес сервера неверный: нужен вид 203.0.113.10:7777");
            }
            else
            {
                // Empty or whitespace input means the default server. Both notices show whatever
                // address Resolve returns now.
                _notify(string.IsNullOrWhiteSpace(value)
                    ? $"Сервер Days Gone: основной ({DaysGoneServer.Resolve()})"
                    : $"Сервер Days Gone: {DaysGoneServer.Resolve()}");
            }

            // Raised in every case so the binding re-reads SavedText instead of keeping the typed
            // text.
            OnPropertyChanged(nameof(DaysGoneServerText));
        }
    }
    public ICommand CopyDiagnosticsCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand OpenSiteCommand { get; }
    public ICommand LogoutCommand { get; }
    public UserModel User => _user;
    /// <summary>
    /// Order matters here: ResetAsync takes index 1 as the 100% default.
    /// </summary>
    public static IReadOnlyList<ScaleOption> ScaleOptions { get; } =
    [
        new ScaleOption("Мельче (90%)", 0.9),
        new ScaleOption("Стандартный (100%)", 1.0),
        new ScaleOption("Крупнее (115%)", 1.15),
        new ScaleOption("Ещё крупнее (130%)", 1.30)
    ];
    /// <summary>
    /// StartPages[0] serves as both the constructor fallback and the reset value. The keys are what
    /// gets stored in settings.
    /// </summary>
    public static IReadOnlyList<StartPageOption> StartPages { get; } =
    [
        new StartPageOption("Главная", "Home"),
        new StartPageOption("Выбор игры", "Games"),
        new StartPageOption("Серверы", "Servers"),
        new StartPageOption("Новости", "News")
    ];
    public IReadOnlyList<StartPageOption> StartPageOptions => StartPages;

    public string Version => "ValleNor Launcher " + LauncherInfo.VersionText;
    public IReadOnlyList<ScaleOption> Scales => ScaleOptions;
    public string DataFolderText => AppPaths.LauncherDirectory;

    public bool AutoStart
    {
        get => _autoStart;
        set
        {
            // Unlike the other setters, this one changes the system first and updates the field
            // only if that change succeeds.
            if (_autoStart == value) return;
            try
            {
                _autostartService.Set(value);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
            {
                _logger.Warning("Autostart could not be changed: " + exception.Message);
                _notify("Не удалось изменить автозапуск");
                OnPropertyChanged(nameof(AutoStart)); // snap the checkbox back to the real state
                return;
            }

            // This is reached only after Set succeeded. Autostart is not written to _settings, so
            // no settings save follows.
            SetProperty(ref _autoStart, value);
            _notify(value ? "Лаунчер будет запускаться вместе с Windows" : "Автозапуск выключен");
        }
    }

    public bool MinimizeOnLaunch
    {
        get => _minimizeOnLaunch;
        set
        {
            // SetProperty returns false for an unchanged value, which skips the model write and
            // the save.
            if (!SetProperty(ref _minimizeOnLaunch, value)) return;
            _settings.MinimizeOnLaunch = value;
            // The task is not awaited. SaveAsync reports IO and access failures itself through a
            // notice.
            _ = SaveAsync();
        }
    }

    public bool DiscordPresence
    {
        get => _discordPresence;
        set
        {
            if (!SetProperty(ref _discordPresence, value)) return;
            _settings.DiscordPresence = value;
            // The callback runs before the save, so the presence change applies even if saving
            // then fails.
            _discordPresenceChanged(value);
            _ = SaveAsync();
        }
    }

    public ScaleOption Scale
    {
        get => _scale;
        set
        {
            // A null from the binding is ignored, which keeps _scale non-null.
            if (value is null || !SetProperty(ref _scale, value)) return;
            _settings.InterfaceScale = value.Value;
            // InterfaceScale is already updated when the callback runs.
            _scaleChanged();
            _ = SaveAsync();
        }
    }

    public bool Animations
    {
        get => _animations;
        set
        {
            if (!SetProperty(ref _animations, value)) return;
            _settings.AnimationsEnabled = value;
            // Reveal.Enabled is a static switch that takes effect at once, independently of the
            // save.
            Reveal.Enabled = value;
            _ = SaveAsync();
        }
    }

    public StartPageOption StartPage
    {
        get => _startPage;
        set
        {
            if (value is null || !SetProperty(ref _startPage, value)) return;
            _settings.StartPage = value.Key;
            _ = SaveAsync();
        }
    }

    public bool HasUpdate => Update.IsAvailable;

    public string UpdateText => Update.IsAvailable
        ? Update.Text
        : "Установлена актуальная версия " + LauncherInfo.VersionText;

    /// <summary>
    /// Resyncs from outside. The update texts are always re-raised. Autostart is re-read in case it
    /// changed outside the launcher, and the field is set directly so that nothing is written back
    /// to the system.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(UpdateText));
        OnPropertyChanged(nameof(HasUpdate));
        var autostart = ReadAutostart();
        if (autostart != _autoStart) SetProperty(ref _autoStart, autostart);
    }

    private static ScaleOption NearestScale(double value) =>
        ScaleOptions.OrderBy(option => Math.Abs(option.Value - value)).First();

    private bool ReadAutostart()
    {
        try
        {
            return _autostartService.IsEnabled();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Access failures read as off. Other exceptions are not caught here.
            return false;
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Saves the whole shared settings object, so any save also persists earlier in-memory
            // changes, such as the window fields cleared by ResetAsync.
            await _settingsService.SaveAsync(_settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Settings could not be saved: " + exception.Message);
            _notify("Не удалось сохранить настройки");
        }
    }

    private async Task ResetAsync()
    {
        // These window fields have no property on this view model, so they are cleared directly
        // and persisted by the saves below.
        _settings.WindowWidth = null;
        _settings.WindowHeight = null;
        _settings.WindowMaximized = false;

        // Each assignment goes through its setter. Unchanged values do nothing, while each changed
        // value runs its callback and starts its own background save. The awaited save at the end
        // writes the final state.
        Scale = ScaleOptions[1];
        Animations = true;
        StartPage = StartPages[0];
        MinimizeOnLaunch = false;
        DiscordPresence = true;
        // If the system change fails, this setter shows its own notice and leaves AutoStart as it
        // was. The reset still finishes and reports success.
        AutoStart = false;

        await SaveAsync();
        _notify("Настройки сброшены");
    }

    private void ClearLogs()
    {
        var removed = 0;
        // Built from the local clock. Only an exact file-name match is kept, and every other .log
        // file in the folder is deleted.
        var today = $"launcher-{DateTime.Now:yyyy-MM-dd}.log";

        if (Directory.Exists(AppPaths.LogsDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(AppPaths.LogsDirectory, "*.log"))
            {
                // today's log is skipped
                if (Path.GetFileName(file) == today) continue;

                try
                {
                    File.Delete(file);
                    // The count increases only after a successful delete. Failures are logged and
                    // the loop continues.
                    removed++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.Warning("Log " + Path.GetFileName(file) + " could not be deleted: " + exception.Message);
                }
            }
        }

        // A count of zero covers a missing folder, a folder with no other logs, and a run where
        // every delete failed.
        _notify(removed == 0 ? "Старых журналов нет" : $"Удалено журналов: {removed}");
    }

    private void CopyDiagnostics()
    {
        // secrets never go in here; only versions and readiness are copied
        var report = DiagnosticsReport.Build(
            LauncherInfo.VersionText,
            _fiveM.IsInstalled(),
            GameLaunchService.ResolveAddress(_server.GameServerAddress),
            _server.Status,
            _server.PlayersText,
            _user.IsSignedIn,
            UpdateText);

        try
        {
            // This uses the same clipboard failure handling as copying the server address.
            Clipboard.SetText(report);
            _notify("Сведения скопированы — отправьте их в поддержку");
        }
        catch (COMException)
        {
            _notify("Не удалось скопировать");
        }
    }

    private void ChooseDaysGone()
    {
        var (folder, problem) = GameLocation.Pick();
        // Pick returns either a problem message or a folder, and both being null means a cancel.
        // The problem is checked first, so it wins even if a folder also came back.
        if (problem != null)
        {
            _notify(problem);
            return;
        }

        if (folder == null)
        {
            return; // the player cancelled
        }

        _logger.Info("Days Gone folder chosen by the player: " + folder);
        // Raised so the folder text re-reads Describe with the new choice.
        OnPropertyChanged(nameof(DaysGoneFolderText));
        _notify("Путь к игре сохранён");
    }

    private void AutoDetectDaysGone()
    {
        // Clears the player's saved choice. The returned flag picks between the found and
        // not-found notices, and the folder text is refreshed in both cases.
        var found = GameLocation.ForgetSaved();
        OnPropertyChanged(nameof(DaysGoneFolderText));
        _notify(found ? "Игра найдена в Steam" : "В Steam игра не найдена: укажите DaysGone.exe вручную");
    }

    private void OpenDaysGoneFolder()
    {
        var folder = GameLocation.CurrentOrNull();
        // A null folder and a folder that no longer exists get the same notice.
        if (folder == null || !Directory.Exists(folder))
        {
            _notify("Папка игры не найдена");
            return;
        }

        OpenFolder(folder);
    }

    private void OpenFiveMFolder()
    {
        var folder = Path.GetDirectoryName(FiveMClientService.DefaultExecutablePath);
        // Path.GetDirectoryName returns null for a root or empty path, which the null check
        // covers.
        if (folder is null || !Directory.Exists(folder))
        {
            _notify("Папка FiveM не найдена");
            return;
        }

        OpenFolder(folder);
    }

    private static void OpenFolder(string path)
    {
        // Creates the launcher's own folders first, so the logs and data folders exist before the
        // shell is asked to open them. The game folders are checked by their callers instead.
        AppPaths.EnsureDirectories();
        var psi = new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true };
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }
}
