/*
 * Runs the Play sequence for FiveM. It resolves and parses the server address, checks that the
 * client is installed, verifies sign-in and the whitelist, opens the local join-ticket handoff,
 * and only then asks FiveM to connect. Each failed step returns null, and most of them also log
 * and show a dialog, so a non-null result means Connect was called with that address. The service
 * holds no state beyond the five collaborators passed to its constructor.
 */
using System.ComponentModel;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.Services.FiveM;

namespace ValleNor.Launcher.Services;

public sealed class GameLaunchService
{
    private readonly FiveMClientService _fiveM;
    private readonly AccountService _accounts;
    private readonly JoinTicketHandoff _ticketHandoff;
    private readonly LauncherDialogService _dialogService;
    private readonly LoggingService _logger;

    public GameLaunchService(
        FiveMClientService fiveM,
        AccountService accounts,
        JoinTicketHandoff ticketHandoff,
        LauncherDialogService dialogService,
        LoggingService logger)
    {
        _fiveM = fiveM;
        _accounts = accounts;
        _ticketHandoff = ticketHandoff;
        _dialogService = dialogService;
        _logger = logger;
    }
    /// <summary>
    /// A null site address falls back to the local default. For example, null gives
    /// "localhost:30120", while a given address is turned back into text by its ToString.
    /// </summary>
    public static string ResolveAddress(FiveMServerAddress? siteAddress) =>
        siteAddress?.ToString() ?? "localhost:30120";

    /// <summary>
    /// Checks the server address, the FiveM client, the sign-in and the whitelist, then connects the game.
    ///
    /// Sign-in is verified first, then the whitelist is read. A player the whitelist denies
    /// gets no connection; FiveM itself is started only after these checks.
    /// </summary>
    public async Task<FiveMServerAddress?> LaunchFiveMAsync(FiveMServerAddress? siteAddress, CancellationToken cancellationToken = default)
    {
        _logger.Info("Play button clicked. Launching through FiveM.");

        var addressText = ResolveAddress(siteAddress);
        // The fallback text is parsed too, so both paths reach FiveM as the same parsed type.
        if (!FiveMServerAddress.TryParse(addressText, out var address))
        {
            _logger.Warning($"Invalid FiveM server address: '{addressText}'.");
            _dialogService.Show(
                "Некорректный адрес сервера",
                "Адрес сервера, полученный от проекта, неверный. Попробуйте позже.",
                DialogType.Warning);
            return null;
        }

        if (!_fiveM.IsInstalled())
        {
            _logger.Warning("Launch stopped: FiveM client is not installed.");
            _dialogService.Show(
                "FiveM не установлен",
                "Для игры на ValleNor нужен клиент FiveM. Установите его с fivem.net и запустите один раз, затем нажмите «Играть» снова.",
                DialogType.Warning);
            return null;
        }

        var signIn = await _accounts.VerifyAsync(cancellationToken);
        if (signIn.Status != AccountCallStatus.Ok)
        {
            _dialogService.Show("Не удалось войти на сервер", signIn.Message ?? "Попробуйте ещё раз.", DialogType.Warning);
            return null;
        }

        var whitelist = await _accounts.RefreshWhitelistAsync(cancellationToken);
        // Only a successful whitelist answer that denies the player stops the launch. If the
        // whitelist call itself does not return Ok, the launch continues.
        if (whitelist.Status == AccountCallStatus.Ok && !whitelist.Value.Allowed)
        {
            _logger.Info($"Launch stopped: whitelist status is {whitelist.Value.Status}.");
            // The page already tells the player where they are and what to do; a second dialog would only repeat it.
            return null;
        }

        try
        {
            // The callback is not run here; the handoff calls it later, and each call requests a
            // fresh ticket. Any status other than Ok becomes null.
            _ticketHandoff.Open(async ct =>
            {
                var ticket = await _accounts.RequestJoinTicketAsync(ct);
                return ticket.Status == AccountCallStatus.Ok ? ticket.Value : null;
            });
        }
        catch (System.Net.HttpListenerException exception)
        {
            _logger.Error($"Join ticket handoff could not listen on 127.0.0.1:{JoinTicketHandoff.Port}.", exception);
            _dialogService.Show(
                "Порт занят",
                $"Лаунчеру нужен локальный порт {JoinTicketHandoff.Port}, но его занимает другая программа. Закройте её и попробуйте снова.",
                DialogType.Error);
            return null;
        }

        try
        {
            // The handoff is already listening at this point, so the ticket can be served once
            // FiveM starts.
            _fiveM.Connect(address);
            return address;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            _logger.Error("FiveM could not be started.", exception);
            _dialogService.Show(
                "Не удалось запустить FiveM",
                "FiveM не запустился. Подробности записаны в журнал.",
                DialogType.Error);
            return null;
        }
    }
}
