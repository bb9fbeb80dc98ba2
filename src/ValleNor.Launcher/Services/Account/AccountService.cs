using ValleNor.Launcher.Models;

namespace ValleNor.Launcher.Services.Account;

/// <summary>
/// Owns the launcher's account session: the in-memory bearer token, the persisted copy, and the
/// state pumped into <see cref="UserModel"/>. It is the only place that drives sign-in, sign-out
/// and the session checks made before the player joins a server.
/// </summary>
public sealed class AccountService
{
    private readonly SiteAccountClient _client;
    private readonly LauncherTokenStore _store;
    private readonly UserModel _user;
    private readonly WhitelistModel _whitelist;
    private readonly LoggingService _logger;

    private string? _token;

    public AccountService(
        SiteAccountClient client,
        LauncherTokenStore store,
        UserModel user,
        WhitelistModel whitelist,
        LoggingService logger)
    {
        _client = client;
        _store = store;
        _user = user;
        _whitelist = whitelist;
        _logger = logger;
    }

    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Load();
        if (stored is null)
        {
            return;
        }

        var result = await _client.GetMeAsync(stored.Token, cancellationToken);
        switch (result.Status)
        {
            case AccountCallStatus.Ok:
                _token = stored.Token;
                _user.SignIn(result.Value!.Id, result.Value.Username, result.Value.Role, online: true);
                _logger.Info($"Signed in as {result.Value.Username} (saved session).");
                break;

            case AccountCallStatus.Unauthorized:
                _store.Delete();
                _logger.Info("Saved session is no longer valid; sign-in required.");
                break;

            default:
                // The site cannot be reached: keep the saved session and show the account as offline.
                _token = stored.Token;
                _user.SignIn(stored.UserId, stored.Username, "USER", online: false);
                _logger.Warning("Site unreachable; using the saved account offline.");
                break;
        }
    }

    public async Task<string?> LoginAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        var result = await _client.LoginAsync(login.Trim(), password, cancellationToken);
        if (result.Status != AccountCallStatus.Ok)
        {
            return result.Message;
        }

        var (token, user) = result.Value;
        _token = token;
        _store.Save(new StoredAccount(token, user.Id, user.Username));
        _user.SignIn(user.Id, user.Username, user.Role, online: true);
        _logger.Info($"Signed in as {user.Username}.");
        return null;
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        var token = _token;

        _token = null;
        _store.Delete();
        _user.SignOut();
        _whitelist.Reset();
        _logger.Info("Signed out.");

        if (token is not null)
        {
            await _client.LogoutAsync(token, cancellationToken);
        }
    }

    /// <summary>
    /// Re-checks the session before the player is let near a server. On a dead session the launcher is
    /// signed out before this returns, so the caller does not need to.
    /// </summary>
    public async Task<AccountCallResult<AccountUser>> VerifyAsync(CancellationToken cancellationToken)
    {
        if (_token is null)
        {
            return new(AccountCallStatus.Unauthorized, null, "Войдите в аккаунт ValleNor.");
        }

        var result = await _client.GetMeAsync(_token, cancellationToken);
        if (result.Status == AccountCallStatus.Unauthorized)
        {
            _logger.Warning($"Account check refused: {result.Message}");
            await LogoutAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>Reads the signed-in player's character profile; signs out on a dead token.</summary>
    public async Task<AccountCallResult<AccountProfile>> GetProfileAsync(CancellationToken cancellationToken)
    {
        if (_token is null)
        {
            return new(AccountCallStatus.Unauthorized, null, "Войдите в аккаунт ValleNor.");
        }

        var result = await _client.GetProfileAsync(_token, cancellationToken);
        if (result.Status == AccountCallStatus.Unauthorized)
        {
            _logger.Warning($"Profile request refused: {result.Message}");
            await LogoutAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>Re-reads the account's white list standing and feeds it to the launcher.</summary>
    public async Task<AccountCallResult<WhitelistState>> RefreshWhitelistAsync(CancellationToken cancellationToken = default)
    {
        if (_token is null)
        {
            return new(AccountCallStatus.Unauthorized, null, "Войдите в аккаунт ValleNor.");
        }

        var result = await _client.GetWhitelistAsync(_token, cancellationToken);
        return await ApplyWhitelistAsync(result, "Whitelist check", cancellationToken);
    }

    /// <summary>Submits an application and feeds the resulting state in; returns the error text, or null.</summary>
    public async Task<string?> SubmitWhitelistAsync(WhitelistApplication application, CancellationToken cancellationToken = default)
    {
        if (_token is null)
        {
            return "Войдите в аккаунт ValleNor.";
        }

        var result = await _client.SubmitWhitelistAsync(_token, application, cancellationToken);
        await ApplyWhitelistAsync(result, "Whitelist application", cancellationToken);
        if (result.Status == AccountCallStatus.Ok)
        {
            _logger.Info("Whitelist application sent.");
        }

        return result.Status == AccountCallStatus.Ok ? null : result.Message;
    }

    private async Task<AccountCallResult<WhitelistState>> ApplyWhitelistAsync(
        AccountCallResult<WhitelistState> result,
        string what,
        CancellationToken cancellationToken)
    {
        if (result.Status == AccountCallStatus.Ok)
        {
            _whitelist.Apply(result.Value!);
            return result;
        }

        if (result.Status == AccountCallStatus.Unauthorized)
        {
            _logger.Warning($"{what} refused: {result.Message}");
            await LogoutAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Asks the site for the one-shot token the game accepts at connect, so the password itself
    /// never has to be typed into the game. Without a session the result is Unauthorized.
    /// </summary>
    public async Task<AccountCallResult<string>> RequestJoinTicketAsync(CancellationToken cancellationToken)
    {
        if (_token is null)
        {
            return new(AccountCallStatus.Unauthorized, null, "Войдите в аккаунт ValleNor.");
        }

        var result = await _client.RequestJoinTicketAsync(_token, cancellationToken);
        if (result.Status == AccountCallStatus.Unauthorized)
        {
            _logger.Warning($"Join ticket refused: {result.Message}");
            await LogoutAsync(cancellationToken);
        }

        return result;
    }
}
