using System.Net;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.Services.DaysGone;
using ValleNor.Launcher.Services.FiveM;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Tests;

public sealed class PlayTests
{
    private static readonly HttpClient Http = new();

    public static TheoryData<string> Handoffs => ["dgmp", "fivem"];

    [Theory]
    [MemberData(nameof(Handoffs))]
    public async Task HandoffServesOneTicketPerGapToTheGameOnly(string game)
    {
        // The chosen handoff is held in common variables, so one body tests both types.
        IDisposable server;
        Action<Func<CancellationToken, Task<string?>>> open;
        Uri url;
        if (game == "dgmp")
        {
            var dgmp = new DgmpTicketHandoff(Shared.Logger);
            (server, open, url) = (dgmp, dgmp.Open, new Uri($"http://127.0.0.1:{DgmpTicketHandoff.Port}{DgmpTicketHandoff.Path}"));
        }
        else
        {
            var fiveM = new JoinTicketHandoff(Shared.Logger);
            (server, open, url) = (fiveM, fiveM.Open, new Uri($"http://127.0.0.1:{JoinTicketHandoff.Port}{JoinTicketHandoff.Path}"));
        }

        var issued = 0;
        // Each factory call bumps issued, so the count shows how many tickets were made.
        open(_ => Task.FromResult<string?>($"ticket-{++issued}"));
        try
        {
            Assert.Equal("ticket-1", await Http.GetStringAsync(url));
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(new Uri(url, "/other"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync(url, null)).StatusCode);
            // A request carrying an Origin header, as a browser page sends, must get 403.
            using var fromPage = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "Origin", "https://evil.test" } } };
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(fromPage)).StatusCode);
            // A second GET after the ticket gets 429, and none of the refused requests may have
            // called the factory.
            Assert.Equal(HttpStatusCode.TooManyRequests, (await Http.GetAsync(url)).StatusCode);
            Assert.Equal(1, issued);
        }
        finally
        {
            server.Dispose();
        }

        // After Dispose nothing listens on the port, so the request fails to connect.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetAsync(url));
    }

    [Fact]
    public async Task HandoffAnswers503WhenTheSiteTimesOut()
    {
        using var handoff = new DgmpTicketHandoff(Shared.Logger);
        // An already-cancelled task gives the same result as a site request that timed out, and
        // the handoff must answer 503 instead of a ticket.
        handoff.Open(_ => Task.FromCanceled<string?>(new CancellationToken(true)));

        var response = await Http.GetAsync($"http://127.0.0.1:{DgmpTicketHandoff.Port}{DgmpTicketHandoff.Path}");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
    }

    /// <summary>
    /// The cases are an explicit port that is kept, spaces trimmed with 30120 added, port 70000 out
    /// of range, and a host starting with a hyphen.
    /// </summary>
    [Theory]
    [InlineData("play.vallenor.test:30125", "play.vallenor.test:30125")]
    [InlineData(" play.vallenor.test ", "play.vallenor.test:30120")]
    [InlineData("play.vallenor.test:70000", null)]
    [InlineData("-bad host", null)]
    public void FiveMAddressParses(string text, string? expected)
    {
        Assert.Equal(expected is not null, FiveMServerAddress.TryParse(text, out var address));
        Assert.Equal(expected, address?.ToString());
    }

    [Fact]
    public void DaysGoneServerIsSavedResolvedAndRefused()
    {
        // Saving empty text first records what Resolve gives by default, so the end of the test
        // can check that the same value comes back.
        var defaultAddress = DaysGoneServer.TrySave("") ? DaysGoneServer.Resolve() : null;

        Assert.True(DaysGoneServer.TrySave(" dg.vallenor.test "));
        Assert.Equal("dg.vallenor.test:7777", DaysGoneServer.Resolve());
        // Port 0 is refused and the earlier saved text stays, stored as typed without the 7777
        // that Resolve adds.
        Assert.False(DaysGoneServer.TrySave("dg.vallenor.test:0"));
        Assert.Equal("dg.vallenor.test", DaysGoneServer.SavedText);
        Assert.True(DaysGoneServer.TrySave(""));
        Assert.Equal(defaultAddress, DaysGoneServer.Resolve());
    }

    /// <summary>
    /// A space must become an underscore and a two-letter name is padded to three. In the
    /// 30-character name the angle brackets become underscores and the result is cut to 24
    /// characters.
    /// </summary>
    [Theory]
    [InlineData("Кира Смит", "Кира_Смит")]
    [InlineData("ab", "ab_")]
    [InlineData("Deacon<St.John>[MC]-1977-Sarah", "Deacon_St.John_[MC]-1977")]
    public void NickForTheModIsSafe(string account, string nick) => Assert.Equal(nick, DgmpNick.From(account));

    /// <summary>
    /// A missing port gives 7777, while a non-numeric port or a second colon fails.
    /// </summary>
    [Theory]
    [InlineData("dg.vallenor.test:7000", true, 7000)]
    [InlineData("dg.vallenor.test", true, 7777)]
    [InlineData("dg.vallenor.test:port", false, 0)]
    [InlineData("a:1:2", false, 0)]
    public void DaysGoneAddressSplits(string address, bool ok, int port)
    {
        Assert.Equal(ok, DaysGoneLaunchService.TrySplitAddress(address, out var host, out var parsedPort));
        if (ok)
        {
            Assert.Equal("dg.vallenor.test", host);
            Assert.Equal(port, parsedPort);
        }
    }

    [Fact]
    public void ChoosingAGameSwitchesThePlayButton()
    {
        var logger = Shared.Logger;
        var user = new UserModel();
        var whitelist = new WhitelistModel();
        var accounts = new AccountService(new SiteAccountClient(), new LauncherTokenStore(logger, Path.GetTempFileName()), user, whitelist, logger);
        var fiveM = new FiveMClientService(logger);
        var server = new ServerStatusModel();
        var catalog = new GameCatalogModel();
        var notices = new List<string>();
        catalog.Notify = notices.Add;
        var none = new RelayCommand(() => { });
        var home = new HomePageViewModel(
            new GameLaunchService(fiveM, accounts, new JoinTicketHandoff(logger), new LauncherDialogService(), logger),
            fiveM, server, user, whitelist, catalog, [], new HomeCommands(none, none, none, none, none, none), _ => { });
        var games = new GamesPageViewModel(catalog, server, home, new ServersPageViewModel(server, none, home.PrimaryCommand, _ => { }));

        Assert.False(home.IsDaysGoneSelected);
        // Setting the catalog selection alone must update the home page flag and its sub-text, and
        // must send one notice through catalog.Notify.
        games.Catalog.Selected = catalog.Games.Single(g => g.Id == "days-gone");

        Assert.True(home.IsDaysGoneSelected);
        Assert.Equal("Days Gone", home.PrimaryActionSubText);
        Assert.Same(home.PrimaryCommand, games.PlayCommand);
        Assert.Equal(["Выбрана игра: Days Gone"], notices);
    }
}
