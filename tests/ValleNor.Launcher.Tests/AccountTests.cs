using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Tests;

/// <summary>
/// The account jobs against the site stand-in. Sign-in goes through <see cref="SiteAccountClient"/>: the
/// launcher's <see cref="AccountService"/> saves the session with DPAPI, which exists on Windows only.
/// </summary>
public sealed class AccountTests
{
    private readonly SiteAccountClient _client = new();

    /// <summary>
    /// Fails the test unless sign-in succeeded, so callers can read Value without a null check.
    /// </summary>
    private async Task<string> SignInAsync(string login, string password)
    {
        var result = await _client.LoginAsync(login, password, default);
        Assert.Equal(AccountCallStatus.Ok, result.Status);
        return result.Value.Token;
    }

    [Theory]
    [InlineData("kira")]
    [InlineData("KIRA@vallenor.test")]
    public async Task SignsInByNickOrEmail(string login)
    {
        var result = await _client.LoginAsync(login, "Sunrise-2026", default);

        Assert.Equal(AccountCallStatus.Ok, result.Status);
        Assert.Equal("Kira", result.Value.User.Username);
        Assert.Equal("1001", result.Value.User.Id);
    }

    [Fact]
    public async Task WrongPasswordIsRejectedWithTheSitesMessage()
    {
        // A wrong password gets the same 400 message as an unknown login, and the client reports
        // it as Rejected.
        var result = await _client.LoginAsync("Kira", "Sunrise-2027", default);

        Assert.Equal(AccountCallStatus.Rejected, result.Status);
        Assert.Equal("Неверный ник, email или пароль.", result.Message);
    }

    [Fact]
    public async Task TokenStopsWorkingAfterLogout()
    {
        var token = await SignInAsync("Kira", "Sunrise-2026");
        Assert.Equal(AccountCallStatus.Ok, (await _client.GetMeAsync(token, default)).Status);

        await _client.LogoutAsync(token, default);

        Assert.Equal(AccountCallStatus.Unauthorized, (await _client.GetMeAsync(token, default)).Status);
    }

    [Fact]
    public async Task SignedOutServiceAsksToSignInWithoutCallingTheSite()
    {
        // Path.GetTempFileName creates a file, but the added .dat names one that does not exist,
        // so the store starts with no saved session.
        var accounts = new AccountService(_client, new LauncherTokenStore(Shared.Logger, Path.GetTempFileName() + ".dat"),
            new UserModel(), new WhitelistModel(), Shared.Logger);

        Assert.Equal(AccountCallStatus.Unauthorized, (await accounts.VerifyAsync(default)).Status);
        Assert.Equal("Войдите в аккаунт ValleNor.", await accounts.SubmitWhitelistAsync(new WhitelistApplication("Deacon", 30, "", "")));
    }

    [Theory]
    [InlineData("Kira", "Sunrise-2026", ProfileDataState.Loaded)]
    [InlineData("Drifter", "Deacon-1977", ProfileDataState.Empty)]
    public async Task ProfileCharactersReachTheProfilePage(string login, string password, ProfileDataState expected)
    {
        var token = await SignInAsync(login, password);
        var user = new UserModel();
        user.SignIn("id", login, "USER", online: true);
        var page = new ProfilePageViewModel(user, new Helpers.RelayCommand(() => { }),
            ct => _client.GetProfileAsync(token, ct), Shared.Logger);

        await page.RefreshAsync();

        Assert.Equal(expected, page.State);
        if (expected == ProfileDataState.Loaded)
        {
            Assert.Equal(2, page.Characters.Count);
            Assert.Equal("32 ч 10 мин", page.TotalPlayTimeText);
            Assert.Contains("ноября 2026", page.LastPlayedText);
        }
    }

    [Fact]
    public async Task ApplicationIsStoredAsPendingAndASecondIsRefused()
    {
        var token = await SignInAsync("Drifter", "Deacon-1977");
        var application = new WhitelistApplication("Deacon St. John", 27, "Два года на RP-серверах.", "Байкер, ищет Сару.");
        var whitelist = new WhitelistModel();

        var first = await _client.SubmitWhitelistAsync(token, application, default);
        whitelist.Apply(first.Value!);
        var second = await _client.SubmitWhitelistAsync(token, application, default);

        Assert.Equal(WhitelistStatus.Pending, first.Value!.Status);
        Assert.True(whitelist.NeedsAttention);
        Assert.False(whitelist.CanApply);
        Assert.Equal(AccountCallStatus.Rejected, second.Status);
        Assert.Equal("Заявка уже на рассмотрении.", second.Message);
    }

    [Fact]
    public async Task JoinTicketFollowsTheWhiteList()
    {
        var refused = await _client.RequestJoinTicketAsync(await SignInAsync("Boozer", "Copeland-1983"), default);
        var issued = await _client.RequestJoinTicketAsync(await SignInAsync("Kira", "Sunrise-2026"), default);

        Assert.Equal(AccountCallStatus.Rejected, refused.Status);
        Assert.Equal("Доступ на сервер только по белому списку.", refused.Message);
        Assert.Equal(AccountCallStatus.Ok, issued.Status);
        Assert.Matches("^[0-9a-f]{64}$", issued.Value);
    }
}
