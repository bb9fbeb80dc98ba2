/*
 * Presents the game catalog and server status, reusing the home page's play command and the
 * servers page's refresh command, so both pages trigger the same actions. PlayText joins the home
 * action text with the selected game's title.
 */
using System.Windows.Input;
using ValleNor.Launcher.Models;

namespace ValleNor.Launcher.ViewModels;

/// <summary>The games page: the games on offer, the chosen one, and play through the home page's button.</summary>
public sealed class GamesPageViewModel : BaseViewModel
{
    private readonly HomePageViewModel _home;

    public GamesPageViewModel(GameCatalogModel catalog, ServerStatusModel server, HomePageViewModel home, ServersPageViewModel servers)
    {
        Catalog = catalog;
        Server = server;
        _home = home;
        RefreshCommand = servers.RefreshCommand;
        // Any catalog change may alter the selected title, so PlayText is re-announced without
        // checking the property name.
        Catalog.PropertyChanged += (_, _) => OnPropertyChanged(nameof(PlayText));
        home.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HomePageViewModel.PrimaryActionText))
            {
                OnPropertyChanged(nameof(PlayText));
            }
        };
    }

    public GameCatalogModel Catalog { get; }
    public ServerStatusModel Server { get; }
    public ICommand PlayCommand => _home.PrimaryCommand;
    public ICommand RefreshCommand { get; }
    public string PlayText => $"{_home.PrimaryActionText}: {Catalog.Selected.Title}";
}
