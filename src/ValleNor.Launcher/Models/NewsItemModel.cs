using System.Globalization;

namespace ValleNor.Launcher.Models;

/// <summary>One news item: from the site's <c>api/news</c>, its cache, or the bundled <c>Data/news.json</c>.</summary>
public sealed class NewsItemModel
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;

    /// <summary>"updates", "events" or "development": the keys of the news page's filters.</summary>
    public string Category { get; init; } = string.Empty;
    public DateTimeOffset? Date { get; init; }
    public Uri? SiteUrl { get; init; }

    public string CategoryText => Category switch
    {
        "updates" => "Обновления",
        "events" => "События",
        "development" => "Разработка",
        _ => "Новости",
    };

    public string DateText => Date?.ToString("d MMMM yyyy", Russian) ?? string.Empty;
}
