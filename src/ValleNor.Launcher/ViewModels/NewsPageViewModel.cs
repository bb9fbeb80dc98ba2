/*
 * Holds the news page state: the full item list, a category filter and an optional opened article.
 * Every change to the list or the filter goes through Rebuild, which splits the matching items
 * into one featured item and the remaining tiles. Opening or closing an article only switches the
 * page between listing and reading; it does not touch the filtered items. Filters are exclusive,
 * so selecting one clears the active flag on all the others.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Models;

namespace ValleNor.Launcher.ViewModels;

public sealed class NewsPageViewModel : BaseViewModel
{
    private IReadOnlyList<NewsItemModel> _news;
    private NewsItemModel? _featured;
    private NewsItemModel? _opened;
    /// <summary>
    /// An empty key means no category filter, and Rebuild then matches every item.
    /// </summary>
    private string _filterKey = string.Empty;

    public NewsPageViewModel(IEnumerable<NewsItemModel> news, ICommand refreshCommand)
    {
        // Copied into a new list, so later changes to the caller's sequence don't alter what
        // Rebuild filters.
        _news = news.ToList();
        RefreshCommand = refreshCommand;

        Filters = [ new NewsFilterModel("", "Все", true),
                    new NewsFilterModel("updates", "Обновления", false),
                    new NewsFilterModel("events", "События", false),
                    new NewsFilterModel("development", "Разработка", false) ];

        OpenCommand = new RelayCommand(p => { if (p is NewsItemModel item) Open(item); });
        CloseCommand = new RelayCommand(CloseArticle);
        SelectFilterCommand = new RelayCommand(p => { if (p is NewsFilterModel f) SelectFilter(f); });
        // Whether the command can run follows Opened, using the same check as CanOpenOnSite.
        OpenOnSiteCommand = new RelayCommand(OpenOnSite, () => Opened?.SiteUrl is not null);

        Rebuild();
    }

    public ObservableCollection<NewsItemModel> Tiles { get; } = new();
    public IReadOnlyList<NewsFilterModel> Filters { get; }

    public ICommand RefreshCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SelectFilterCommand { get; }
    public ICommand OpenOnSiteCommand { get; }

    public NewsItemModel? Featured
    {
        get => _featured;
        // HasNews is computed from Featured, so its change is raised here; IsEmpty is raised by
        // Rebuild instead.
        private set { if (SetProperty(ref _featured, value)) OnPropertyChanged(nameof(HasNews)); }
    }

    public NewsItemModel? Opened
    {
        get => _opened;
        private set
        {
            if (!SetProperty(ref _opened, value)) return;
            OnPropertyChanged(nameof(IsReading));
            OnPropertyChanged(nameof(IsListing));
            OnPropertyChanged(nameof(CanOpenOnSite));
        }
    }

    public bool IsReading => Opened is not null;
    public bool IsListing => Opened is null;
    public bool HasNews => Featured is not null;
    public bool IsEmpty => Featured is null;
    public bool CanOpenOnSite => Opened?.SiteUrl is not null;

    public void SetNews(IEnumerable<NewsItemModel> news)
    {
        _news = news.ToList();
        Rebuild();
    }

    public void Open(NewsItemModel item) => Opened = item;
    public void CloseArticle() => Opened = null;

    private void SelectFilter(NewsFilterModel filter)
    {
        _filterKey = filter.Key;
        // Reference comparison marks exactly the chosen instance as active, even if two filters
        // shared a key.
        foreach (var f in Filters) f.IsActive = ReferenceEquals(f, filter);
        Rebuild();
    }

    private void Rebuild()
    {
        // Order is kept. For example, with filter "updates" and matching items A, B, C in that
        // order, A becomes Featured and B, C become the tiles. With one match the tiles are empty,
        // and with none Featured is null.
        var matching = _news.Where(n => _filterKey.Length == 0 || n.Category == _filterKey).ToList();
        Featured = matching.FirstOrDefault();
        Tiles.ReplaceAll(matching.Skip(1));
        // Raised every time because Featured's setter raises only HasNews, and only when the value
        // actually changed.
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void OpenOnSite()
    {
        var url = Opened?.SiteUrl;
        if (url is null) return;
        // Opens the absolute URL through the shell's default handler; the returned process handle,
        // if any, is disposed at once.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }
}
