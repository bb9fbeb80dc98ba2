using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>A short notice at the bottom of the window that hides itself after a few seconds.</summary>
public sealed class ToastModel : BaseViewModel
{
    private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(3);
    private string _text = string.Empty;
    private bool _isVisible;
    private int _shown;

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public async void Show(string text)
    {
        var shown = ++_shown;
        Text = text;
        IsVisible = true;
        await Task.Delay(ShowTime);
        if (shown == _shown)
        {
            IsVisible = false;
        }
    }
}
