using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services.Account;

/// <summary>
/// Talks to the ValleNor sign-in endpoints. All calls are HTTPS-only and bounded, and a
/// response body is read only up to a small cap - it is a token and a username, never a file.
/// </summary>
public sealed class SiteAccountClient
{
    // Responses larger than this are dropped rather than handed to a caller.
    private const int MaxResponseBytes = 16 * 1024;

    // Redirects are not followed, so a request can only ever go to the HTTPS endpoint it was sent to.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    public async Task<AccountCallResult<(string Token, AccountUser User)>> LoginAsync(
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        var envelope = await SendAsync(
            HttpMethod.Post,
            "api/launcher/auth/login",
            token: null,
            payload: new { login, password },
            cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteAccountParser.TryParseLogin(envelope.Body, out var token, out var user))
        {
            return new(AccountCallStatus.Ok, (token, user), null);
        }

        return Failure<(string, AccountUser)>(envelope.Status, envelope.Body, "Не удалось войти.");
    }

    public async Task<AccountCallResult<AccountUser>> GetMeAsync(string token, CancellationToken cancellationToken)
    {
        var envelope = await SendAsync(HttpMethod.Get, "api/launcher/me", token, null, cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteAccountParser.TryParseMe(envelope.Body, out var user))
        {
            return new(AccountCallStatus.Ok, user, null);
        }

        return Failure<AccountUser>(envelope.Status, envelope.Body, "Сессия истекла. Войдите снова.");
    }

    /// <summary>
    /// Reads the signed-in player's character profile. The send I/O is identical to
    /// <see cref="GetMeAsync"/>, so a dead session still surfaces as <see cref="AccountCallStatus.Unauthorized"/>;
    /// it is <see cref="SiteProfileParser"/> that decides what counts as a readable record.
    /// </summary>
    public async Task<AccountCallResult<AccountProfile>> GetProfileAsync(
        string token,
        CancellationToken cancellationToken)
    {
        var envelope = await SendAsync(HttpMethod.Get, "api/launcher/profile", token, null, cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteProfileParser.TryParse(envelope.Body, out var profile))
        {
            return new(AccountCallStatus.Ok, profile, null);
        }

        return Failure<AccountProfile>(envelope.Status, envelope.Body, "Не удалось загрузить данные профиля.");
    }

    /// <summary>
    /// Asks for a fresh join ticket. <see cref="AccountCallStatus.Rejected"/> here is the white-list
    /// refusal, which is an answer about the whitelist rather than a broken call.
    /// </summary>
    public async Task<AccountCallResult<string>> RequestJoinTicketAsync(string token, CancellationToken cancellationToken)
    {
        var envelope = await SendAsync(HttpMethod.Post, "api/launcher/join-ticket", token, null, cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteAccountParser.TryParseJoinTicket(envelope.Body, out var ticket))
        {
            return new(AccountCallStatus.Ok, ticket, null);
        }

        if (envelope.Status == HttpStatusCode.Forbidden
            && envelope.Body is not null
            && SiteAccountParser.IsWhitelistRefusal(envelope.Body))
        {
            return new(
                AccountCallStatus.Rejected,
                null,
                SiteAccountParser.TryParseError(envelope.Body) ?? "Доступ на сервер только по белому списку.");
        }

        return Failure<string>(envelope.Status, envelope.Body, "Не удалось получить пропуск на сервер.");
    }

    public async Task<AccountCallResult<WhitelistState>> GetWhitelistAsync(
        string token,
        CancellationToken cancellationToken)
    {
        var envelope = await SendAsync(HttpMethod.Get, "api/launcher/whitelist", token, null, cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteAccountParser.TryParseWhitelist(envelope.Body, out var state))
        {
            return new(AccountCallStatus.Ok, state, null);
        }

        return Failure<WhitelistState>(envelope.Status, envelope.Body, "Не удалось проверить белый список.");
    }

    public async Task<AccountCallResult<WhitelistState>> SubmitWhitelistAsync(
        string token,
        WhitelistApplication application,
        CancellationToken cancellationToken)
    {
        var payload = new
        {
            characterName = application.CharacterName,
            age = application.Age,
            experience = application.Experience,
            about = application.About,
        };

        var envelope = await SendAsync(
            HttpMethod.Post, "api/launcher/whitelist", token, payload, cancellationToken);

        if (envelope.Status == HttpStatusCode.OK
            && envelope.Body is not null
            && SiteAccountParser.TryParseWhitelist(envelope.Body, out var state))
        {
            return new(AccountCallStatus.Ok, state, null);
        }

        return Failure<WhitelistState>(envelope.Status, envelope.Body, "Не удалось отправить заявку.");
    }

    public async Task LogoutAsync(string token, CancellationToken cancellationToken)
    {
        await SendAsync(HttpMethod.Post, "api/launcher/auth/logout", token, null, cancellationToken);
    }

    /// <summary>Classifies a non-success answer, so no caller has to duplicate the code-and-body logic.</summary>
    public static AccountCallResult<T> Failure<T>(HttpStatusCode? status, string? body, string fallback)
    {
        var message = (body is null ? null : SiteAccountParser.TryParseError(body)) ?? fallback;

        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new(AccountCallStatus.Unauthorized, default, message);
        }

        if (status is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError)
        {
            return new(AccountCallStatus.Rejected, default, message);
        }

        return new(
            AccountCallStatus.Unreachable,
            default,
            "Сайт ValleNor недоступен. Проверьте подключение к интернету.");
    }

    private static async Task<(HttpStatusCode? Status, string? Body)> SendAsync(
        HttpMethod method,
        string path,
        string? token,
        object? payload,
        CancellationToken cancellationToken)
    {
        var uri = SiteDefaults.Endpoint(path);
        // The bearer token is only ever sent over HTTPS.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Only HTTPS requests are allowed.");
        }

        using var request = new HttpRequestMessage(method, uri);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload);
        }

        try
        {
            using var response = await Http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            var status = response.StatusCode;
            var body = await ReadLimitedAsync(response, cancellationToken);
            return (status, body);
        }
        // A cancellation the *caller* asked for is not "the site is down", so it is rethrown.
        catch (Exception ex) when (
            ex is HttpRequestException or IOException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return (null, null);
        }
    }

    private static async Task<string?> ReadLimitedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > MaxResponseBytes)
        {
            return null;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];

        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxResponseBytes)
            {
                return null;
            }
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
