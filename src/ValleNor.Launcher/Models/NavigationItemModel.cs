using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>One entry of the side navigation; <see cref="Key"/> is the page it opens.</summary>
public sealed class NavigationItemModel(string key, string title, string icon) : BaseViewModel
{
    private bool _isActive;

    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Icon { get; } = icon;

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }
}
