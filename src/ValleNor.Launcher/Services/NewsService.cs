/*
 * Supplies news from three sources: the site's news API, a local cache file holding the raw body
 * of the last good site response, and a bundled Data/news.json. LoadLocalAsync tries the cache and
 * falls back to the bundled file. FetchFromSiteAsync downloads the news, caps its size, and parses
 * it with SiteNewsParser. It overwrites the cache only after the body parses, so the cache holds a
 * body that parsed when it was saved.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Site;
using System.IO;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ValleNor.Launcher.Services;

public sealed class NewsService
{
    /// <summary>
    /// A single static client is shared by every instance. The 15-second timeout applies to each
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// 256 KiB, which is 262,144 bytes.
    /// </summary>
    private const int MaxResponseBytes = 256 * 1024;

    private readonly LoggingService _logger;
    private readonly Uri _siteBaseUrl = SiteDefaults.BaseAddress;
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public NewsService(LoggingService logger)
    {
        _logger = logger;
    }

    private static string CachePath => Path.Combine(AppPaths.LauncherDirectory, "news-cache.json");

    public async Task<IReadOnlyList<NewsItemModel>> LoadLocalAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(CachePath))
            {
                // The cache stores the raw site body, so it is parsed with the same parser as a
                // live response.
                var cachedJson = await File.ReadAllTextAsync(CachePath, cancellationToken);
                var cached = SiteNewsParser.Parse(cachedJson, _siteBaseUrl);
                // A null parse result means the cache is unusable, so control falls through to the
                // bundled file. Only IOException is caught here, so other exceptions reach the
                // caller.
                if (cached is not null)
                {
                    _logger.Info($"News loaded from cache: {cached.Count}.");
                    return cached;
                }
            }
        }
        catch (IOException exception)
        {
            _logger.Warning("News cache could not be read: " + exception.Message);
        }

        return await LoadBundledAsync(cancellationToken);
    }

    /// <summary>
    /// Возвращает null при сетевой ошибке/невалидном или слишком большом ответе.
    /// </summary>
    public async Task<IReadOnlyList<NewsItemModel>?> FetchFromSiteAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var endpoint = SiteDefaults.Endpoint("api/news");

            // ResponseHeadersRead returns before the body is buffered, which lets ReadLimitedAsync
            // enforce the size cap while streaming.
            using var response = await HttpsRequestService.GetAsync(
                Http, endpoint, HttpCompletionOption.ResponseHeadersRead, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning($"Site news unavailable: HTTP {(int)response.StatusCode}.");
                return null;
            }

            var body = await ReadLimitedAsync(response, cancellationToken);
            // A null body means the response exceeded the size cap.
            var news = body is null ? null : SiteNewsParser.Parse(body, _siteBaseUrl);
            if (news is null)
            {
                _logger.Warning("Site news response was invalid or too large.");
                return null;
            }

            // The null-forgiving operator is sound here because a non-null news list implies a
            // non-null body.
            await SaveCacheAsync(body!, cancellationToken);
            _logger.Info($"News loaded from the site: {news.Count}.");
            return news;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or IOException or InvalidOperationException)
        {
            // When the caller's own token was cancelled, the exception is rethrown. A timeout from
            // HttpClient also surfaces as TaskCanceledException, but the token is not cancelled,
            // so it is logged and null is returned.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            _logger.Warning("Site news unavailable: " + exception.Message);
            return null;
        }
    }

    private async Task<IReadOnlyList<NewsItemModel>> LoadBundledAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "news.json");
        if (!File.Exists(path))
        {
            _logger.Warning("News file not found: " + path);
            return Array.Empty<NewsItemModel>();
        }

        await using var stream = File.OpenRead(path);
        var news = await JsonSerializer.DeserializeAsync<List<NewsItemModel>>(
            stream,
            _jsonOptions,
            cancellationToken) ?? new List<NewsItemModel>();

        _logger.Info($"Bundled news loaded: {news.Count}.");
        // Bundled items are sorted newest first, and items without a Date go last because they
        // sort as MinValue. Cached and site items keep the parser's order.
        return news.OrderByDescending(n => n.Date ?? DateTimeOffset.MinValue).ToList();
    }

    private async Task SaveCacheAsync(string json, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LauncherDirectory);
            await File.WriteAllTextAsync(CachePath, json, cancellationToken);
        }
        catch (IOException exception)
        {
            // A failed cache write is only logged, and FetchFromSiteAsync still returns the parsed
            // news.
            _logger.Warning("News cache could not be written: " + exception.Message);
        }
    }

    internal static async Task<string?> ReadLimitedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // When the Content-Length header is absent, the comparison is false and only the streaming
        // check applies. A declared length of 300,000 returns null without reading any of the
        // body.
        if (response.Content.Headers.ContentLength > MaxResponseBytes)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // The check runs after each chunk, so at most one 8,192-byte chunk beyond the cap is
            // buffered. A body of exactly 262,144 bytes is accepted.
            if (buffer.Length > MaxResponseBytes)
            {
                return null;
            }
        }

        // The body is decoded as UTF-8 whatever charset the response declares.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
