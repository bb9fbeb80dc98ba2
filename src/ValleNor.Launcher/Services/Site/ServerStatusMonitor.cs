/*
 * Keeps the server status and launcher update models in step with the site by running RefreshAsync
 * inside a RefreshLoop. The loop runs it at start and then each interval. RequestRefresh asks for
 * an early run, which the loop ignores within ten seconds of the last one. Each run reads the site
 * once and writes both models.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;

namespace ValleNor.Launcher.Services.Site;

/// <summary>
/// Polls the site's status and writes it into the server and update models; refreshed early on
/// window activation and by the refresh buttons.
/// </summary>
public sealed class ServerStatusMonitor
{
    /// <summary>
    /// Early refreshes closer together than this are dropped by the loop, so repeated clicks cost
    /// one request.
    /// </summary>
    private static readonly TimeSpan MinRefreshGap = TimeSpan.FromSeconds(10);

    private readonly SiteStatusService _service;
    private readonly ServerStatusModel _server;
    private readonly LauncherUpdateModel _update;
    private readonly RefreshLoop _loop;

    public ServerStatusMonitor(SiteStatusService service, ServerStatusModel server, LauncherUpdateModel update, TimeSpan interval)
    {
        _service = service;
        _server = server;
        _update = update;
        _loop = new RefreshLoop(RefreshAsync, interval, MinRefreshGap);
    }

    public Task RunAsync(CancellationToken cancellationToken) => _loop.RunAsync(cancellationToken);

    public void RequestRefresh() => _loop.RequestRefresh();

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var status = await _service.GetAsync(cancellationToken);
        // On failure only the server model changes; the update offer keeps its last value.
        if (status is null)
        {
            _server.SetUnreachable();
            return;
        }

        _server.Apply(status.ServerStatus, status.Players, status.MaxPlayers, status.Address);
        _update.Offer(status.LatestVersion, status.DownloadUrl);
    }
}
