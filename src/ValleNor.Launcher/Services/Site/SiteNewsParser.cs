/*
 * Validates a JSON array of news items and turns it into NewsItemModel objects, newest first.
 * Parse checks the outer shape and the count, ParseItem checks each object, and the helpers shape
 * each field. Validation is all or nothing: one bad item makes the whole result null rather than a
 * shorter list.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Security;

namespace ValleNor.Launcher.Services.Site;

/// <summary>
/// Parses the site's <c>api/news</c> array (also the cache and the bundled file). Text is bounded and the
/// markdown body becomes plain text: it is rendered by the launcher.
/// </summary>
public static class SiteNewsParser
{
    private const int MaxItems = 50;
    private const int MaxTitleLength = 120;
    private const int MaxSummaryLength = 400;
    private const int MaxBodyLength = 8000;

    /// <summary>The items newest first, or null for a body of another shape.</summary>
    public static IReadOnlyList<NewsItemModel>? Parse(string json, Uri siteBaseUrl)
    {
        try
        {
            // Nesting deeper than 4 throws JsonException, which the catch below turns into a null
            // result.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            // More than 50 items rejects the whole body instead of trimming the list.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() > MaxItems)
            {
                return null;
            }

            var items = new List<NewsItemModel>();
            foreach (var element in root.EnumerateArray())
            {
                if (ParseItem(element, siteBaseUrl) is not { } item)
                {
                    return null;
                }

                items.Add(item);
            }

            // Undated items sort as the oldest and land at the end.
            return items.OrderByDescending(n => n.Date ?? DateTimeOffset.MinValue).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static NewsItemModel? ParseItem(JsonElement element, Uri siteBaseUrl)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = GetString(element, "id");
        var title = Bounded(GetString(element, "title"), MaxTitleLength);
        var category = GetString(element, "category");
        // Id and category must match the slug pattern, and the title must be present and within
        // 120 characters. Bounded returns null for a title that is too long, so such an item fails
        // here rather than being cut.
        if (id is null || !RegexCache.SlugRegex().IsMatch(id) || string.IsNullOrEmpty(title)
            || category is null || !RegexCache.SlugRegex().IsMatch(category))
        {
            return null;
        }

        DateTimeOffset? date = null;
        // A date is optional, but a date that is present and does not parse rejects the item.
        if (GetString(element, "date") is { } dateText)
        {
            if (!DateTimeOffset.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return null;
            }

            date = parsed;
        }

        // A summary or body that is too long or holds control characters becomes empty rather than
        // rejecting the item.
        return new NewsItemModel
        {
            Id = id,
            Title = title,
            Summary = Bounded(GetString(element, "summary"), MaxSummaryLength) ?? string.Empty,
            Body = Bounded(PlainText(GetString(element, "body")), MaxBodyLength) ?? string.Empty,
            Category = category,
            Date = date,
            SiteUrl = Link(GetString(element, "siteUrl"), siteBaseUrl),
        };
    }

    /// <summary>A link on the site resolved against its address; anything but HTTPS is dropped.</summary>
    private static Uri? Link(string? value, Uri siteBaseUrl) =>
        value is not null && Uri.TryCreate(siteBaseUrl, value, out var url) && url.Scheme == Uri.UriSchemeHttps ? url : null;

    /// <summary>Markdown to plain text: headings lose their marks, bullets become "•", images go.</summary>
    private static string? PlainText(string? markdown)
    {
        if (markdown is null)
        {
            return null;
        }

        var text = new StringBuilder();
        // Line endings are unified before splitting, so "\r\n" and "\n" give the same lines.
        foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // Each line is trimmed after images are removed and before the heading and bullet
            // checks run.
            var line = RegexCache.MarkdownImageRegex().Replace(rawLine, string.Empty).Trim();
            if (RegexCache.MarkdownHeadingRegex().Match(line) is { Success: true } heading)
            {
                line = heading.Groups[1].Value.Trim();
            }
            else if (RegexCache.MarkdownBulletRegex().Match(line) is { Success: true } bullet)
            {
                line = "• " + bullet.Groups[1].Value.Trim();
            }

            text.AppendLine(line);
        }

        // The final trim drops blank lines left at either end, for example by a line that held
        // only an image.
        return text.ToString().Trim();
    }

    /// <summary>Trimmed text within the bound and without control characters other than newlines, else null.</summary>
    private static string? Bounded(string? value, int maxLength)
    {
        // Length is measured after trimming, so a 120-character title with spaces around it still
        // fits.
        var text = value?.Trim();
        return text is not null && text.Length <= maxLength && !text.Any(c => char.IsControl(c) && c != '\n' && c != '\r')
            ? text
            : null;
    }

    /// <summary>
    /// A missing property and a property of another JSON type both read as null.
    /// </summary>
    private static string? GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;
}
