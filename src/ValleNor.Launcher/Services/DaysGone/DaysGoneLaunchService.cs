/*
 * Launches the game's multiplayer client for a server address. LaunchAsync finds the game's Win64
 * folder, then checks the account, the whitelist and a first join ticket through AccountService.
 * It then rejects a bad address, a missing steam process for a steamapps install, and a game that
 * is already running. Only then does it copy the bundled client into AppPaths.DgmpDirectory,
 * remove files of an older install, run a PowerShell preparation script, open the ticket handoff
 * and start the prepared game copy. The handoff stays open until the game exits, when GameExited
 * fires.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Account;

namespace ValleNor.Launcher.Services.DaysGone
{
    public sealed class DaysGoneLaunchService
    {
        private readonly AccountService _accounts;

        private readonly LauncherDialogService _dialogService;

        private readonly LoggingService _logger;

        /// <summary>
        /// Created in the constructor and owned by this service. It is opened just before the game
        /// starts and closed when the game exits, when starting fails or when a handled launch
        /// error occurs.
        /// </summary>
        private readonly DgmpTicketHandoff _ticketHandoff;

        /// <summary>
        /// Raised after the game process has been started, just before LaunchAsync returns the
        /// address.
        /// </summary>
        public event Action? GameStarted;

        /// <summary>
        /// Raised from the process Exited handler after the handoff is closed. With no
        /// SynchronizingObject set, it runs on a thread-pool thread rather than the caller's
        /// thread.
        /// </summary>
        public event Action? GameExited;

        public DaysGoneLaunchService(AccountService accounts, LauncherDialogService dialogService, LoggingService logger)
        {
            _accounts = accounts;
            _dialogService = dialogService;
            _logger = logger;
            _ticketHandoff = new DgmpTicketHandoff(logger);
        }

        /// <summary>
        /// Returns serverAddress when the game was started and null on every stop or handled
        /// failure. All account and environment checks come before any file is written, so a
        /// refused account or a bad address leaves the disk untouched.
        /// </summary>
        public async Task<string?> LaunchAsync(string serverAddress, Action<string> progress, CancellationToken cancellationToken = default)
        {
            _logger.Info("Play button clicked. Launching Days Gone (dgmp client).");
            string? win64 = GameLocation.Resolve();
            if (win64 == null)
            {
                _dialogService.Show("Days Gone не найден", "Не удалось найти игру автоматически. Сейчас откроется окно: укажите файл DaysGone.exe (папка игры → BendGame → Binaries → Win64).", DialogType.Warning);
                // A null from the picker ends the launch with only a log entry.
                win64 = GameLocation.Ask();
                if (win64 == null)
                {
                    _logger.Info("Launch stopped: the game folder was not chosen.");
                    return null;
                }
            }

            AccountCallResult<AccountUser> account = await _accounts.VerifyAsync(cancellationToken);
            if (account.Status != AccountCallStatus.Ok)
            {
                _dialogService.Show("Не удалось войти на сервер", account.Message ?? "Попробуйте ещё раз.", DialogType.Warning);
                return null;
            }

            AccountCallResult<WhitelistState> whitelist = await _accounts.RefreshWhitelistAsync(cancellationToken);
            // Only an Ok answer that says the user is not allowed stops the launch here, and no
            // dialog is shown. A failed whitelist call lets the launch continue.
            if (whitelist.Status == AccountCallStatus.Ok && !whitelist.Value!.Allowed)
            {
                _logger.Info($"Launch stopped: whitelist status is {whitelist.Value.Status}.");
                return null;
            }

            // This first ticket goes to the game in an environment variable. Fresh tickets are
            // requested by the handoff callback set up below.
            AccountCallResult<string> firstTicket = await _accounts.RequestJoinTicketAsync(cancellationToken);
            if (firstTicket.Status != AccountCallStatus.Ok)
            {
                _logger.Info($"Launch stopped: no join ticket ({firstTicket.Status}).");
                _dialogService.Show("Не удалось войти на сервер", firstTicket.Message ?? "Не удалось получить пропуск на сервер.", DialogType.Warning);
                return null;
            }

            if (!TrySplitAddress(serverAddress, out string host, out int port))
            {
                _logger.Warning("Invalid Days Gone server address: '" + serverAddress + "'.");
                _dialogService.Show("Некорректный адрес сервера", "Адрес сервера Days Gone неверный. Попробуйте позже.", DialogType.Warning);
                return null;
            }

            // The check applies only when the game path contains a steamapps folder, matched
            // ignoring case. Paths elsewhere skip it.
            if (win64.Contains("\\steamapps\\", StringComparison.OrdinalIgnoreCase) && Process.GetProcessesByName("steam").Length == 0)
            {
                _dialogService.Show("Steam не запущен", "Days Gone проверяет лицензию через Steam. Запустите Steam и нажмите «Играть» снова.", DialogType.Warning);
                return null;
            }

            // Any process named DaysGone blocks the launch, whether or not this launcher started
            // it.
            if (Process.GetProcessesByName("DaysGone").Length != 0)
            {
                _dialogService.Show("Days Gone уже запущена", "Закройте игру и нажмите «Играть» снова: мод подключается только при запуске из лаунчера.", DialogType.Warning);
                return null;
            }

            try
            {
                // Goes three levels up from Win64 to the game root, so
                // C:\G\BendGame\Binaries\Win64 becomes C:\G.
                string gameRoot = Path.GetFullPath(Path.Combine(win64, "..", "..", ".."));
                progress("Установка клиента...");
                // PrepareAsync runs prepare.ps1 from the directory that InstallClient fills, and
                // StartGame needs the copy that PrepareAsync builds, so the order of these calls
                // must stay.
                InstallClient();
                RemoveOldLoader(win64);
                progress("Подготовка файлов игры...");
                await PrepareAsync(gameRoot, cancellationToken);
                progress("Запуск игры...");
                try
                {
                    // The callback asks the account service for a new join ticket each time it is
                    // called. It yields null instead of throwing when the answer is not Ok.
                    _ticketHandoff.Open(async ct =>
                    {
                        AccountCallResult<string> ticket = await _accounts.RequestJoinTicketAsync(ct);
                        return ticket.Status == AccountCallStatus.Ok ? ticket.Value : null;
                    });
                }
                catch (HttpListenerException ex)
                {
                    _logger.Error($"dgmp ticket handoff could not listen on 127.0.0.1:{DgmpTicketHandoff.Port}.", ex);
                    _dialogService.Show("Порт занят", $"Лаунчеру нужен локальный порт {DgmpTicketHandoff.Port}, но его занимает другая программа. Закройте её и попробуйте снова.", DialogType.Error);
                    return null;
                }

                // account.Value is non-null because VerifyAsync returned Ok above. The nick comes
                // from DgmpNick.From applied to the username.
                StartGame(host, port, DgmpNick.From(account.Value!.Username), firstTicket.Value!);
                GameStarted?.Invoke();
                return serverAddress;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is OperationCanceledException)
            {
                // Only the listed exception types are handled here, and other exceptions reach the
                // caller. The handoff is closed first so a failed launch does not leave it open.
                _ticketHandoff.Close();
                _logger.Error("Days Gone launch failed.", ex);
                // An access-denied error adds a hint about the launcher's local data folder and
                // antivirus exclusions. Other errors get no hint.
                string hint = ex is UnauthorizedAccessException ? "\n\nПроверьте, что игра закрыта, и добавьте папку %LOCALAPPDATA%\\ValleNor в исключения антивируса (Защитника Windows)." : string.Empty;
                _dialogService.Show("Не удалось подготовить игру", ex.Message + hint + "\nПодробности записаны в журнал.", DialogType.Error);
                return null;
            }
        }

        /// <summary>
        /// Mirrors the bundled DaysGoneMP\dgmp tree into AppPaths.DgmpDirectory, keeping relative
        /// paths. A missing bundle throws IOException, which LaunchAsync shows as an error dialog.
        /// </summary>
        private void InstallClient()
        {
            string sourceDirectory = Path.Combine(AppContext.BaseDirectory, "DaysGoneMP", "dgmp");
            if (!Directory.Exists(sourceDirectory))
            {
                throw new IOException("В лаунчере нет файлов клиента (папка DaysGoneMP\\dgmp). Переустановите лаунчер.");
            }

            string dgmpDirectory = AppPaths.DgmpDirectory;
            Directory.CreateDirectory(dgmpDirectory);
            Directory.CreateDirectory(Path.Combine(dgmpDirectory, "logs"));
            int installed = 0;
            foreach (string source in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = Path.GetRelativePath(sourceDirectory, source);
                string target = Path.Combine(dgmpDirectory, relativePath);
                // Only DGMP.ini and editor.ini at the top level count as settings files. They are
                // copied when missing but never overwritten, so local edits survive. A file with
                // the same name in a subfolder is treated like any other file.
                bool isSettingsFile = relativePath.Equals("DGMP.ini", StringComparison.OrdinalIgnoreCase) || relativePath.Equals("editor.ini", StringComparison.OrdinalIgnoreCase);
                // Other files are copied when missing or when SameContent finds a difference, so a
                // repeat launch with an unchanged bundle copies nothing.
                if (!File.Exists(target) || (!isSettingsFile && !SameContent(source, target)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    CopyReplacing(source, target);
                    installed++;
                }
            }

            if (installed > 0)
            {
                _logger.Info($"dgmp client: {installed} file(s) installed into '{dgmpDirectory}'.");
            }
        }

        /// <summary>
        /// Cleans up an older install in the game's Win64 folder. I/O and access failures are only
        /// logged as a warning and do not stop the launch.
        /// </summary>
        private void RemoveOldLoader(string win64)
        {
            try
            {
                string loader = Path.Combine(win64, "dwmapi.dll");
                // dwmapi.dll is deleted only when IsOurOldLoader finds its marker, so an unrelated
                // copy stays in place.
                if (File.Exists(loader) && IsOurOldLoader(loader))
                {
                    // Clearing attributes lets File.Delete remove a read-only file.
                    File.SetAttributes(loader, FileAttributes.Normal);
                    File.Delete(loader);
                    // A backup saved beside it with the .bak_original suffix is moved back into
                    // place.
                    string original = loader + ".bak_original";
                    if (File.Exists(original))
                    {
                        File.Move(original, loader);
                    }

                    _logger.Info("The old mod proxy (dwmapi.dll) was removed from the game folder.");
                }

                string[] oldFiles =
                {
                    Path.Combine(win64, "dgrp_launch.txt"),
                    Path.Combine(win64, "DaysGoneMP", "dgmp_core.dll")
                };
                foreach (string oldFile in oldFiles)
                {
                    if (File.Exists(oldFile))
                    {
                        File.Delete(oldFile);
                        _logger.Info("Removed the old file '" + oldFile + "'.");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Warning("Could not remove the old mod files (" + ex.Message + "); the new client does not need them removed.");
            }
        }

        /// <summary>
        /// Runs prepare.ps1 through powershell.exe with no window, bypassing the execution policy
        /// for that process and passing the game root as -GameRoot. ArgumentList quotes each item,
        /// so a path with spaces stays one argument.
        /// </summary>
        private async Task PrepareAsync(string gameRoot, CancellationToken cancellationToken)
        {
            string script = Path.Combine(AppPaths.DgmpDirectory, "prepare.ps1");
            ProcessStartInfo processStartInfo = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppPaths.DgmpDirectory
            };
            foreach (string argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-GameRoot", gameRoot })
            {
                processStartInfo.ArgumentList.Add(argument);
            }

            using Process process = Process.Start(processStartInfo) ?? throw new InvalidOperationException("Не удалось запустить PowerShell.");
            try
            {
                await process.WaitForExitAsync(cancellationToken);
                // A non-zero exit becomes an InvalidOperationException that carries the first line
                // of logs\prepare-error.log when that file exists. An unreadable log just leaves
                // the detail empty.
                if (process.ExitCode != 0)
                {
                    string detail = string.Empty;
                    try
                    {
                        string logPath = Path.Combine(AppPaths.DgmpDirectory, "logs", "prepare-error.log");
                        if (File.Exists(logPath))
                        {
                            detail = File.ReadAllText(logPath).Trim().Split('\n')[0].Trim();
                        }
                    }
                    catch (IOException)
                    {
                    }

                    // Trim drops the trailing space when detail is empty.
                    throw new InvalidOperationException(("Подготовка игры не удалась. " + detail).Trim());
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the script and any child processes are killed before rethrowing,
                // and LaunchAsync then handles the OperationCanceledException.
                process.Kill(entireProcessTree: true);
                throw;
            }
        }

        /// <summary>
        /// Starts the prepared copy under AppPaths.DgmpDirectory\runtime, not the exe in the user's
        /// game folder. A missing copy throws IOException.
        /// </summary>
        private void StartGame(string host, int port, string nick, string fallbackTicket)
        {
            string gameExe = Path.Combine(AppPaths.DgmpDirectory, "runtime", "BendGame", "Binaries", "Win64", "DaysGone.exe");
            if (!File.Exists(gameExe))
            {
                throw new IOException("Копия игры не собрана: нет " + gameExe);
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo(gameExe, "-NoSplash -NoMovies")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(gameExe)
            };
            // Connection data reaches the game only through environment variables: the client
            // root, host:port, nick, language and the first join ticket. Both Steam variables get
            // the same fixed value.
            processStartInfo.Environment["DGMP_ROOT"] = AppPaths.DgmpDirectory;
            processStartInfo.Environment["SteamAppId"] = "1259420";
            processStartInfo.Environment["SteamGameId"] = "1259420";
            processStartInfo.Environment["DGMP_CONNECT"] = $"{host}:{port}";
            processStartInfo.Environment["DGMP_NICK"] = nick;
            processStartInfo.Environment["DGMP_LANG"] = "ru";
            processStartInfo.Environment["DGMP_SITE_TICKET"] = fallbackTicket;
            Process? process = Process.Start(processStartInfo);
            // Process.Start can return null. In that case no Exited event will come, so the
            // handoff is closed at once.
            if (process == null)
            {
                _ticketHandoff.Close();
            }
            else
            {
                process.EnableRaisingEvents = true;
                // EnableRaisingEvents must be set for Exited to fire. The handler closes the
                // handoff, disposes the process, then raises GameExited.
                process.Exited += delegate
                {
                    _ticketHandoff.Close();
                    process.Dispose();
                    GameExited?.Invoke();
                };
            }

            _logger.Info($"Days Gone started for {host}:{port} as '{nick}'.");
        }

        /// <summary>
        /// Tries three ways to replace target: a plain overwrite, an overwrite after clearing
        /// attributes such as read-only, and finally moving the old file aside and copying to the
        /// freed name. Only the last stage lets exceptions escape to the caller.
        /// </summary>
        private void CopyReplacing(string source, string target)
        {
            try
            {
                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                _logger.Warning($"Could not overwrite '{target}' directly ({ex.Message}); trying again after clearing attributes.");
            }

            try
            {
                if (File.Exists(target))
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                }

                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                _logger.Warning($"Still cannot overwrite '{target}' ({ex.Message}); moving the old file aside.");
            }

            // The aside name is target plus .old. If an existing .old file cannot be deleted,
            // target.yyyyMMddHHmmss.old is used instead so that File.Move does not hit an existing
            // file.
            string aside = target + ".old";
            try
            {
                if (File.Exists(aside))
                {
                    File.Delete(aside);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                aside = target + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old";
            }

            File.Move(target, aside);
            File.Copy(source, target, overwrite: false);
            _logger.Info($"Replaced '{target}' by moving the old file to '{Path.GetFileName(aside)}'.");
        }

        private static bool IsOurOldLoader(string path)
        {
            // Reads the whole file and searches its bytes for the ASCII text DaysGoneMP. Any match
            // counts.
            return File.ReadAllBytes(path).AsSpan().IndexOf(Encoding.ASCII.GetBytes("DaysGoneMP")) >= 0;
        }

        /// <summary>
        /// Different lengths return false without reading either file. Equal lengths compare
        /// SHA-256 hashes of both files' full contents.
        /// </summary>
        private static bool SameContent(string a, string b)
        {
            FileInfo first = new FileInfo(a);
            FileInfo second = new FileInfo(b);
            if (first.Length != second.Length)
            {
                return false;
            }

            using SHA256 sha = SHA256.Create();
            using FileStream firstStream = first.OpenRead();
            using FileStream secondStream = second.OpenRead();
            return sha.ComputeHash(firstStream).AsSpan().SequenceEqual(sha.ComputeHash(secondStream));
        }

        /// <summary>
        /// Accepts host or host:port, and a bare host keeps port 7777. For example, "srv:8080"
        /// gives srv, 8080 and true, and "srv" gives 7777 and true. "srv:x" and "a:b:c" give false,
        /// so any address with two or more colons is rejected.
        /// </summary>
        public static bool TrySplitAddress(string address, out string host, out int port)
        {
            host = string.Empty;
            port = 7777;
            string[] parts = address.Split(':');
            if (parts.Length < 1 || parts.Length > 2 || parts[0].Length == 0)
            {
                return false;
            }

            host = parts[0];
            if (parts.Length == 1)
            {
                return true;
            }

            // When parsing fails, TryParse sets port to 0 instead of leaving the default.
            if (!int.TryParse(parts[1], out port))
            {
                return false;
            }

            // Valid ports run from 1 to 65535. An out-of-range number is still written to port
            // while false is returned.
            return port > 0 && port < 65536;
        }
    }
}
