/*
 * Maps string keys to view models and raises Navigated with the page and its key when a registered
 * key is requested.
 */
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Services;

public sealed class NavigationService
{
    private readonly Dictionary<string, BaseViewModel> _pages = new();

    public event Action<BaseViewModel, string>? Navigated;

    public void Register(string key, BaseViewModel viewModel)
    {
        // The indexer replaces any page already registered under the same key.
        _pages[key] = viewModel;
    }

    public void NavigateTo(string key)
    {
        // An unknown key is ignored silently, and no event is raised.
        if (_pages.TryGetValue(key, out var page))
        {
            Navigated?.Invoke(page, key);
        }
    }
}
