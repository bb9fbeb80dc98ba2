/*
 * Tests status polling and update offers. ServerStatusMonitor passes what SiteStatusService reads
 * from an endpoint into ServerStatusModel and LauncherUpdateModel. The update model is built with
 * LauncherInfo.Version and marks an offer available only when it is newer. RefreshLoop runs a
 * callback on an interval, and RequestRefresh runs it early only when the minimum gap allows.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Site;

namespace ValleNor.Launcher.Tests;

public sealed class StatusTests
{
    private readonly ServerStatusModel _server = new();
    private readonly LauncherUpdateModel _update = new(LauncherInfo.Version);

    /// <summary>
    /// Builds a monitor over this instance's models; the tests call RefreshAsync directly.
    /// </summary>
    private ServerStatusMonitor Monitor(Uri endpoint) =>
        new(new SiteStatusService(endpoint, Shared.Logger), _server, _update, TimeSpan.FromMinutes(1));

    [Fact]
    public async Task SiteStatusReachesTheServerAndUpdateModels()
    {
        await Monitor(SiteDefaults.Endpoint("api/launcher/status")).RefreshAsync();

        Assert.True(_server.IsOnline);
        Assert.Equal("Онлайн", _server.StatusLabel);
        Assert.Equal("37 / 128", _server.PlayersText);
        Assert.Equal("localhost:30120", _server.GameServerAddress?.ToString());
        Assert.True(_update.IsAvailable);
        Assert.Equal(new Version(1, 4, 0), _update.LatestVersion);
        Assert.EndsWith("/download/launcher-1.4.0.zip", _update.DownloadUrl!.AbsoluteUri);
    }

    [Fact]
    public async Task UnreachableSiteSaysNoConnectionAndOffersNoUpdate()
    {
        // Nothing answers on port 1 of localhost, so the fetch fails.
        await Monitor(new Uri("https://localhost:1/api/launcher/status")).RefreshAsync();

        Assert.Equal("Нет связи", _server.StatusLabel);
        Assert.False(_server.IsOnline);
        Assert.False(_update.IsAvailable);
    }

    [Fact]
    public void OnlyANewerVersionIsOffered()
    {
        var url = new Uri("https://localhost/launcher.zip");

        // The same version is not offered, nor is 1.2.9; one minor step up is.
        _update.Offer(LauncherInfo.Version, url);
        Assert.False(_update.IsAvailable);
        _update.Offer(new Version(1, 2, 9), url);
        Assert.False(_update.IsAvailable);
        _update.Offer(new Version(LauncherInfo.Version.Major, LauncherInfo.Version.Minor + 1, 0), url);
        Assert.True(_update.IsAvailable);
    }

    /// <summary>
    /// The null cases are an unknown status word, a negative player count, an array at the top
    /// level, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"server":{"status":"burning","players":1,"maxPlayers":2}}""")]
    [InlineData("""{"server":{"status":"online","players":-1,"maxPlayers":2}}""")]
    [InlineData("""[{"server":{}}]""")]
    [InlineData("<html>")]
    public void MalformedStatusIsNull(string json) => Assert.Null(SiteStatusService.Parse(json));

    [Fact]
    public async Task RefreshRequestRunsEarlyOnlyPastTheMinimumGap()
    {
        int runs = 0, heldRuns = 0;
        using var stop = new CancellationTokenSource();
        // The third argument is the minimum gap: zero for eager and one hour for held, both with a
        // one-hour interval.
        var eager = new RefreshLoop(_ => { runs++; return Task.CompletedTask; }, TimeSpan.FromHours(1), TimeSpan.Zero);
        var held = new RefreshLoop(_ => { heldRuns++; return Task.CompletedTask; }, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        _ = eager.RunAsync(stop.Token);
        _ = held.RunAsync(stop.Token);

        eager.RequestRefresh();
        held.RequestRefresh();

        // Eager counts its first run plus the requested one, making 2; held keeps only its first
        // run and still shows 1 after 200 ms.
        Assert.True(await Shared.EventuallyAsync(() => runs == 2));
        await Task.Delay(200);
        Assert.Equal(1, heldRuns);
        stop.Cancel();
    }
}
