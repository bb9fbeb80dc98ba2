using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>The account's white-list standing, as last read from the site; unknown until then.</summary>
public sealed class WhitelistModel : BaseViewModel
{
    public WhitelistState? State { get; private set; }

    /// <summary>The site's answer lets the player onto the server.</summary>
    public bool Passes => State?.Allowed == true;

    /// <summary>The white list holds the player back: the page tells them what to do.</summary>
    public bool NeedsAttention => State is { Enabled: true, Allowed: false };

    /// <summary>The application form is offered while no application stands or the last one was rejected.</summary>
    public bool CanApply => NeedsAttention && State!.Status is WhitelistStatus.None or WhitelistStatus.Rejected;

    public string StatusText => State switch
    {
        null => "Статус белого списка ещё не проверен",
        { Enabled: false } => "Белый список отключён: вход свободный",
        { Allowed: true } => "Вы в белом списке",
        { Status: WhitelistStatus.Pending } => "Заявка на рассмотрении",
        { Status: WhitelistStatus.Rejected } => "Заявка отклонена",
        _ => "Для входа на сервер подайте заявку в белый список",
    };

    public string? Reason => State?.Reason;
    public string? Note => State?.Note;

    public void Apply(WhitelistState state)
    {
        State = state;
        OnPropertyChanged(string.Empty);
    }

    public void Reset()
    {
        State = null;
        OnPropertyChanged(string.Empty);
    }
}
