/*
 * Fetches the site's status endpoint and turns the JSON into a SiteStatus. GetAsync makes the
 * request through HttpsRequestService, reads a limited body with NewsService.ReadLimitedAsync and
 * hands it to Parse. Failures along that path are logged and become null, except a cancellation
 * the caller asked for. Parse requires the server block and accepts the launcher block only when
 * it is wholly valid.
 */
using System.Globalization;
using System.Text.Json;
using ValleNor.Launcher.Services.FiveM;

namespace ValleNor.Launcher.Services.Site;

/// <summary>The site's <c>api/launcher/status</c> answer: the game server and the latest launcher.</summary>
public sealed record SiteStatus(
    string ServerStatus,
    int Players,
    int MaxPlayers,
    FiveMServerAddress? Address,
    Version? LatestVersion,
    Uri? DownloadUrl);

/// <summary>Reads the server status and the latest launcher version from the site over HTTPS.</summary>
public sealed class SiteStatusService
{
    /// <summary>
    /// One client is shared by all instances. A request running past 15 seconds is cancelled and
    /// lands in the catch below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Any other status string makes the whole answer invalid.
    /// </summary>
    private static readonly HashSet<string> Statuses = ["online", "offline", "maintenance"];

    private readonly Uri _endpoint;
    private readonly LoggingService _logger;

    public SiteStatusService(Uri endpoint, LoggingService logger)
    {
        _endpoint = endpoint;
        _logger = logger;
    }

    /// <summary>The site's answer, or null when it cannot be reached or the answer is malformed.</summary>
    public async Task<SiteStatus?> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await HttpsRequestService.GetAsync(
                Http, _endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken: cancellationToken);
            // A non-success status is logged with its code and treated like an unreachable site.
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning($"Site status unavailable: HTTP {(int)response.StatusCode}.");
                return null;
            }

            // A null from the limited read is logged under the same message as a parse failure.
            var body = await NewsService.ReadLimitedAsync(response, cancellationToken);
            var status = body is null ? null : Parse(body);
            if (status is null)
            {
                _logger.Warning("Site status response was invalid or too large.");
            }

            return status;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or IOException or InvalidOperationException)
        {
            // When the caller's own token was cancelled, the exception is rethrown so the caller's
            // cancellation is not reported as an unreachable site. A timeout leaves that token
            // untouched, so it is logged and returns null.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            _logger.Warning("Site status unavailable: " + exception.Message);
            return null;
        }
    }

    public static SiteStatus? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            // A server object with a known status and both counts is required; any one missing or
            // wrong rejects the answer.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("server", out var server) || server.ValueKind != JsonValueKind.Object
                || GetString(server, "status") is not { } status || !Statuses.Contains(status)
                || !TryGetCount(server, "players", out var players)
                || !TryGetCount(server, "maxPlayers", out var maxPlayers))
            {
                return null;
            }

            // The address is optional: when it is missing or does not parse, TryParse leaves it
            // null and the rest of the status still stands.
            FiveMServerAddress.TryParse(GetString(server, "address"), out var address);

            Version? latest = null;
            Uri? download = null;
            // The launcher block is all or nothing: a version without an absolute HTTPS link
            // leaves both values null, so no update is offered.
            if (root.TryGetProperty("launcher", out var launcher) && launcher.ValueKind == JsonValueKind.Object
                && Version.TryParse(GetString(launcher, "version"), out var version)
                && Uri.TryCreate(GetString(launcher, "downloadUrl"), UriKind.Absolute, out var url)
                && url.Scheme == Uri.UriSchemeHttps)
            {
                latest = version;
                download = url;
            }

            return new SiteStatus(status, players, maxPlayers, address, latest, download);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;

    /// <summary>
    /// A count must be a JSON integer that fits Int32 and lies within 0 to 100000: 12 passes, while
    /// -1, 2.5 and the string "12" fail.
    /// </summary>
    private static bool TryGetCount(JsonElement element, string name, out int value)
    {
        value = 0;
        return element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.Number
            && child.TryGetInt32(out value) && value is >= 0 and <= 100000;
    }
}
