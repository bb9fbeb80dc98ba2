/*
 * Covers news loading, parsing and the news page. NewsService returns the bundled list until a
 * fetch from the site has been cached in news-cache.json under AppPaths.LauncherDirectory.
 * SiteNewsParser turns a JSON array into items sorted newest first, and returns null when any item
 * breaks its rules. NewsPageViewModel splits a filtered list into one featured item and the tiles.
 */
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.Site;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Tests;

public sealed class NewsTests
{
    private static readonly Uri Site = new("https://vallenor.test/");

    [Fact]
    public async Task BundledNewsUntilFetchedNewsIsCached()
    {
        var service = new NewsService(Shared.Logger);
        // Deleting the cache first makes the first local load fall back to the bundled news.
        File.Delete(Path.Combine(AppPaths.LauncherDirectory, "news-cache.json"));

        var bundled = await service.LoadLocalAsync();
        var fetched = await service.FetchFromSiteAsync();
        var local = await service.LoadLocalAsync();

        Assert.Equal("launcher-1-3", bundled[0].Id);
        Assert.NotNull(fetched);
        Assert.Equal(4, fetched.Count);
        Assert.Equal("winter-fair", fetched[0].Id);
        // The second local load must return the fetched items, in the same order, from the cache.
        Assert.Equal(fetched.Select(n => n.Id), local.Select(n => n.Id));
        Assert.Equal(SiteDefaults.Endpoint("news/winter-fair"), local[0].SiteUrl);
    }

    /// <summary>
    /// The null cases are an object instead of an array, an id containing a space, an empty title,
    /// and a date that is not ISO text.
    /// </summary>
    [Theory]
    [InlineData("""{"items":[]}""")]
    [InlineData("""[{"id":"a b","title":"t","category":"events"}]""")]
    [InlineData("""[{"id":"a","title":"","category":"events"}]""")]
    [InlineData("""[{"id":"a","title":"t","category":"events","date":"вчера"}]""")]
    public void BodyOfAnotherShapeIsNull(string json) => Assert.Null(SiteNewsParser.Parse(json, Site));

    [Fact]
    public void LinksStayHttpsAndMarkdownBecomesText()
    {
        var news = SiteNewsParser.Parse("""
            [{"id":"a","title":"Old","category":"events","date":"2026-11-01T10:00:00+03:00","siteUrl":"http://vallenor.test/news/a"},
             {"id":"b","title":"New","category":"updates","date":"2026-11-02T10:00:00+03:00","siteUrl":"/news/b",
              "body":"# Патч\n![скриншот](/img/1.png)\n- Новые задания\nТекст"}]
            """, Site)!;

        // Item b is dated a day later than a, so it comes first even though it is listed second.
        Assert.Equal(["b", "a"], news.Select(n => n.Id));
        Assert.Equal(new Uri("https://vallenor.test/news/b"), news[0].SiteUrl);
        // A plain http link is dropped, while the relative /news/b is resolved against Site as
        // https.
        Assert.Null(news[1].SiteUrl);
        // The heading mark is stripped, the image line becomes an empty line, a list dash becomes
        // a bullet and plain text stays as it is.
        Assert.Equal(["Патч", "", "• Новые задания", "Текст"], news[0].Body.Split(Environment.NewLine));
    }

    [Fact]
    public void NewsPageFiltersByCategory()
    {
        var news = SiteNewsParser.Parse("""
            [{"id":"a","title":"A","category":"events","date":"2026-11-03T10:00:00+03:00"},
             {"id":"b","title":"B","category":"updates","date":"2026-11-02T10:00:00+03:00"},
             {"id":"c","title":"C","category":"events","date":"2026-11-01T10:00:00+03:00"}]
            """, Site)!;
        var page = new NewsPageViewModel(news, new RelayCommand(() => { }));

        // Only b is in updates, so it is featured and no tiles remain.
        page.SelectFilterCommand.Execute(page.Filters.Single(f => f.Key == "updates"));
        Assert.Equal("b", page.Featured?.Id);
        Assert.Empty(page.Tiles);

        page.SelectFilterCommand.Execute(page.Filters.Single(f => f.Key == "development"));
        Assert.True(page.IsEmpty);

        // Filters[0] shows every category: a is the newest and is featured, and b and c fill the
        // tiles in date order.
        page.SelectFilterCommand.Execute(page.Filters[0]);
        Assert.Equal("a", page.Featured?.Id);
        Assert.Equal(["b", "c"], page.Tiles.Select(n => n.Id));
        Assert.True(page.Filters[0].IsActive);

        page.OpenCommand.Execute(page.Tiles[1]);
        Assert.True(page.IsReading);
    }
}
