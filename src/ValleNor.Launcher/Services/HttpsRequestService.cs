/*
 * Sends a GET that follows redirects itself so every hop stays on HTTPS. Each 3xx response with a
 * Location header is disposed, and its target is resolved against the current URI. After five
 * followed redirects it fails.
 */
using System.IO;
using System.Net.Http;

namespace ValleNor.Launcher.Services;

internal static class HttpsRequestService
{
    public static async Task<HttpResponseMessage> GetAsync(
        HttpClient client,
        Uri uri,
        HttpCompletionOption completionOption,
        Action<HttpRequestMessage>? configureRequest = null,
        CancellationToken cancellationToken = default)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Only HTTPS requests are allowed.");
        }

        for (var redirectCount = 0; redirectCount <= 5; redirectCount++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Runs for each new request, so headers it sets are applied again after every
            // redirect.
            configureRequest?.Invoke(request);
            var response = await client.SendAsync(request, completionOption, cancellationToken);

            var statusCode = (int)response.StatusCode;
            // Non-3xx statuses, or a 3xx without Location, go back to the caller, who owns the
            // response.
            if (statusCode is < 300 or >= 400 || response.Headers.Location is null)
            {
                return response;
            }

            var nextUri = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location
                : new Uri(uri, response.Headers.Location);
            response.Dispose();
            if (nextUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("HTTPS перенаправил запрос на небезопасный HTTP-адрес.");
            }

            // Pass 0 is the first request, so reaching 5 means five redirects were already
            // followed.
            if (redirectCount == 5)
            {
                throw new HttpRequestException("Превышено допустимое количество перенаправлений.");
            }

            uri = nextUri;
        }

        throw new HttpRequestException("Превышено допустимое количество перенаправлений.");
    }
}
