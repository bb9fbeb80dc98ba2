using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ValleNor.Launcher.Services.DaysGone
{
    public sealed class DaysGoneLaunchService
    {
        private readonly ValleNor.Launcher.Services.Account.AccountService _accounts;

        private readonly LauncherDialogService _dialogService;

        private readonly LoggingService _logger;

        private readonly DgmpTicketHandoff _ticketHandoff;

        public event Action GameStarted;

        public event Action GameExited;

        public DaysGoneLaunchService(ValleNor.Launcher.Services.Account.AccountService accounts, LauncherDialogService dialogService, LoggingService logger)
        {
            _accounts = accounts;
            _dialogService = dialogService;
            _logger = logger;
            _ticketHandoff = new DgmpTicketHandoff(logger);
        }

        public async Task<string> LaunchAsync(string serverAddress, Action<string> progress, CancellationToken cancellationToken = default)
        {
            _logger.Info("Play button clicked. Launching Days Gone (dgmp client).");
            string win64;
            win64 = GameLocation.Resolve();
            if (win64 == null)
            {
                _dialogService.Show("Days Gone не найден", "Не удалось найти игру автоматически. Сейчас откроется окно: укажите файл DaysGone.exe (папка игры → BendGame → Binaries → Win64).", ValleNor.Launcher.Models.DialogType.Warning);
                win64 = GameLocation.Ask();
                if (win64 == null)
                {
                    _logger.Info("Launch stopped: the game folder was not chosen.");
                    return null;
                }
            }

            global::ValleNor.Launcher.Services.Account.AccountCallResult<global::ValleNor.Launcher.Services.Account.AccountUser> accountCallResult;
            accountCallResult = await _accounts.VerifyAsync(cancellationToken);
            if (accountCallResult.Status != global::ValleNor.Launcher.Services.Account.AccountCallStatus.Ok)
            {
                _dialogService.Show("Не удалось войти на сервер", accountCallResult.Message ?? "Попробуйте ещё раз.", ValleNor.Launcher.Models.DialogType.Warning);
                return null;
            }

            global::ValleNor.Launcher.Services.Account.AccountCallResult<global::ValleNor.Launcher.Services.Account.WhitelistState> accountCallResult2;
            accountCallResult2 = await _accounts.RefreshWhitelistAsync(cancellationToken);
            if (accountCallResult2.Status == global::ValleNor.Launcher.Services.Account.AccountCallStatus.Ok && !accountCallResult2.Value.Allowed)
            {
                _logger.Info($"Launch stopped: whitelist status is {accountCallResult2.Value.Status}.");
                return null;
            }

            global::ValleNor.Launcher.Services.Account.AccountCallResult<string> firstTicket;
            firstTicket = await _accounts.RequestJoinTicketAsync(cancellationToken);
            if (firstTicket.Status != global::ValleNor.Launcher.Services.Account.AccountCallStatus.Ok)
            {
                _logger.Info($"Launch stopped: no join ticket ({firstTicket.Status}).");
                _dialogService.Show("Не удалось войти на сервер", firstTicket.Message ?? "Не удалось получить пропуск на сервер.", ValleNor.Launcher.Models.DialogType.Warning);
                return null;
            }

            string text;
            int num;
            if (!TrySplitAddress(serverAddress, out text, out num))
            {
                _logger.Warning("Invalid Days Gone server address: '" + serverAddress + "'.");
                _dialogService.Show("Некорректный адрес сервера", "Адрес сервера Days Gone неверный. Попробуйте позже.", ValleNor.Launcher.Models.DialogType.Warning);
                return null;
            }

            if (win64.Contains("\\steamapps\\", StringComparison.OrdinalIgnoreCase) && Process.GetProcessesByName("steam").Length == 0)
            {
                _dialogService.Show("Steam не запущен", "Days Gone проверяет лицензию через Steam. Запустите Steam и нажмите «Играть» снова.", ValleNor.Launcher.Models.DialogType.Warning);
                return null;
            }

            if (Process.GetProcessesByName("DaysGone").Length != 0)
            {
                _dialogService.Show("Days Gone уже запущена", "Закройте игру и нажмите «Играть» снова: мод подключается только при запуске из лаунчера.", ValleNor.Launcher.Models.DialogType.Warning);
                return null;
            }

            try
            {
                string text2;
                text2 = Path.GetFullPath(Path.Combine(win64, "..", "..", ".."));
                progress("Установка клиента...");
                InstallClient();
                RemoveOldLoader(win64);
                progress("Подготовка файлов игры...");
                await PrepareAsync(text2, cancellationToken);
                progress("Запуск игры...");
                try
                {
                    _ticketHandoff.Open(async (CancellationToken ct) =>
                    {
                        global::ValleNor.Launcher.Services.Account.AccountCallResult<string> accountCallResult3 = await _accounts.RequestJoinTicketAsync(ct);
                        return accountCallResult3.Status == global::ValleNor.Launcher.Services.Account.AccountCallStatus.Ok ? accountCallResult3.Value : null;
                    });
                }
                catch (HttpListenerException ex)
                {
                    _logger.Error($"dgmp ticket handoff could not listen on 127.0.0.1:{47801}.", ex);
                    _dialogService.Show("Порт занят", $"Лаунчеру нужен локальный порт {47801}, но его занимает другая программа. Закройте её и попробуйте снова.", ValleNor.Launcher.Models.DialogType.Error);
                    return null;
                }

                StartGame(text, num, DgmpNick.From(accountCallResult.Value.Username), firstTicket.Value);
                GameStarted?.Invoke();
                return serverAddress;
            }
            catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException || ex2 is InvalidOperationException || ex2 is System.ComponentModel.Win32Exception || ex2 is OperationCanceledException)
            {
                _ticketHandoff.Close();
                _logger.Error("Days Gone launch failed.", ex2);
                string text3;
                text3 = ((!(ex2 is UnauthorizedAccessException)) ? string.Empty : "\n\nПроверьте, что игра закрыта, и добавьте папку %LOCALAPPDATA%\\ValleNor в исключения антивируса (Защитника Windows).");
                _dialogService.Show("Не удалось подготовить игру", ex2.Message + text3 + "\nПодробности записаны в журнал.", ValleNor.Launcher.Models.DialogType.Error);
                return null;
            }
        }

        private void InstallClient()
        {
            string text;
            text = Path.Combine(AppContext.BaseDirectory, "DaysGoneMP", "dgmp");
            if (!Directory.Exists(text))
            {
                throw new IOException("В лаунчере нет файлов клиента (папка DaysGoneMP\\dgmp). Переустановите лаунчер.");
            }

            string dgmpDirectory;
            dgmpDirectory = ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory;
            Directory.CreateDirectory(dgmpDirectory);
            Directory.CreateDirectory(Path.Combine(dgmpDirectory, "logs"));
            int num;
            num = 0;
            IEnumerator<string> enumerator;
            enumerator = Directory.EnumerateFiles(text, "*", SearchOption.AllDirectories).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    string current;
                    current = enumerator.Current;
                    string text2;
                    text2 = Path.GetRelativePath(text, current);
                    string text3;
                    text3 = Path.Combine(dgmpDirectory, text2);
                    bool flag;
                    flag = text2.Equals("DGMP.ini", StringComparison.OrdinalIgnoreCase) || text2.Equals("editor.ini", StringComparison.OrdinalIgnoreCase);
                    if (!File.Exists(text3) || (!flag && !SameContent(current, text3)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(text3));
                        CopyReplacing(current, text3);
                        num++;
                    }
                }
            }
            finally
            {
                enumerator?.Dispose();
            }

            if (num > 0)
            {
                _logger.Info($"dgmp client: {num} file(s) installed into '{dgmpDirectory}'.");
            }
        }

        private void RemoveOldLoader(string win64)
        {
            try
            {
                string text;
                text = Path.Combine(win64, "dwmapi.dll");
                if (File.Exists(text) && IsOurOldLoader(text))
                {
                    File.SetAttributes(text, FileAttributes.Normal);
                    File.Delete(text);
                    string text2;
                    text2 = text + ".bak_original";
                    if (File.Exists(text2))
                    {
                        File.Move(text2, text);
                    }

                    _logger.Info("The old mod proxy (dwmapi.dll) was removed from the game folder.");
                }

                string[] array;
                array = new string[2]
                {
                    Path.Combine(win64, "dgrp_launch.txt"),
                    Path.Combine(win64, "DaysGoneMP", "dgmp_core.dll")
                };
                for (int i = 0; i < array.Length; i++)
                {
                    string text3;
                    text3 = array[i];
                    if (File.Exists(text3))
                    {
                        File.Delete(text3);
                        _logger.Info("Removed the old file '" + text3 + "'.");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Warning("Could not remove the old mod files (" + ex.Message + "); the new client does not need them removed.");
            }
        }

        private async Task PrepareAsync(string gameRoot, CancellationToken cancellationToken)
        {
            string text;
            text = Path.Combine(ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory, "prepare.ps1");
            ProcessStartInfo processStartInfo;
            processStartInfo = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory
            };
            string[] array;
            array = new string[7] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", text, "-GameRoot", gameRoot };
            for (int i = 0; i < array.Length; i++)
            {
                string item;
                item = array[i];
                processStartInfo.ArgumentList.Add(item);
            }

            Process process;
            process = Process.Start(processStartInfo) ?? throw new InvalidOperationException("Не удалось запустить PowerShell.");
            try
            {
                await process.WaitForExitAsync(cancellationToken);
                if (process.ExitCode != 0)
                {
                    string detail;
                    detail = string.Empty;
                    try
                    {
                        string logPath;
                        logPath = Path.Combine(ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory, "logs", "prepare-error.log");
                        if (File.Exists(logPath))
                        {
                            detail = File.ReadAllText(logPath).Trim().Split('\n')[0].Trim();
                        }
                    }
                    catch (IOException)
                    {
                    }

                    throw new InvalidOperationException(("Подготовка игры не удалась. " + detail).Trim());
                }
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }
            finally
            {
                process?.Dispose();
            }
        }

        private void StartGame(string host, int port, string nick, string fallbackTicket)
        {
            string text;
            text = Path.Combine(ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory, "runtime", "BendGame", "Binaries", "Win64", "DaysGone.exe");
            if (!File.Exists(text))
            {
                throw new IOException("Копия игры не собрана: нет " + text);
            }

            ProcessStartInfo processStartInfo;
            processStartInfo = new ProcessStartInfo(text, "-NoSplash -NoMovies")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(text)
            };
            processStartInfo.Environment["DGMP_ROOT"] = ValleNor.Launcher.Infrastructure.AppPaths.DgmpDirectory;
            processStartInfo.Environment["SteamAppId"] = "1259420";
            processStartInfo.Environment["SteamGameId"] = "1259420";
            processStartInfo.Environment["DGMP_CONNECT"] = $"{host}:{port}";
            processStartInfo.Environment["DGMP_NICK"] = nick;
            processStartInfo.Environment["DGMP_LANG"] = "ru";
            processStartInfo.Environment["DGMP_SITE_TICKET"] = fallbackTicket;
            Process process;
            process = Process.Start(processStartInfo);
            if (process == null)
            {
                _ticketHandoff.Close();
            }
            else
            {
                process.EnableRaisingEvents = true;
                process.Exited += delegate
                {
                    _ticketHandoff.Close();
                    process.Dispose();
                    this.GameExited?.Invoke();
                };
            }

            _logger.Info($"Days Gone started for {host}:{port} as '{nick}'.");
        }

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
            catch (Exception ex2) when (ex2 is UnauthorizedAccessException || ex2 is IOException)
            {
                _logger.Warning($"Still cannot overwrite '{target}' ({ex2.Message}); moving the old file aside.");
            }

            string text;
            text = target + ".old";
            try
            {
                if (File.Exists(text))
                {
                    File.Delete(text);
                }
            }
            catch (Exception ex3) when (ex3 is UnauthorizedAccessException || ex3 is IOException)
            {
                text = target + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old";
            }

            File.Move(target, text);
            File.Copy(source, target, overwrite: false);
            _logger.Info($"Replaced '{target}' by moving the old file to '{Path.GetFileName(text)}'.");
        }

        private static bool IsOurOldLoader(string path)
        {
            return File.ReadAllBytes(path).AsSpan().IndexOf(Encoding.ASCII.GetBytes("DaysGoneMP")) >= 0;
        }

        private static bool SameContent(string a, string b)
        {
            FileInfo fileInfo;
            fileInfo = new FileInfo(a);
            FileInfo fileInfo2;
            fileInfo2 = new FileInfo(b);
            if (fileInfo.Length != fileInfo2.Length)
            {
                return false;
            }

            SHA256 sHA;
            sHA = SHA256.Create();
            try
            {
                using FileStream inputStream = fileInfo.OpenRead();
                using FileStream inputStream2 = fileInfo2.OpenRead();
                return sHA.ComputeHash(inputStream).AsSpan().SequenceEqual(sHA.ComputeHash(inputStream2));
            }
            finally
            {
                sHA?.Dispose();
            }
        }

        public static bool TrySplitAddress(string address, out string host, out int port)
        {
            host = string.Empty;
            port = 7777;
            string[] array;
            array = address.Split(':');
            int num;
            if (array.Length < 1 || array.Length > 2 || array[0].Length == 0)
            {
                return false;
            }

            host = array[0];
            if (array.Length == 1)
            {
                return true;
            }

            if (!int.TryParse(array[1], out port))
            {
                return false;
            }

            num = port;
            return num > 0 && num < 65536;
        }
    }
}
