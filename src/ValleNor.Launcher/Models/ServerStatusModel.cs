using ValleNor.Launcher.Services.FiveM;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>The game server as the site last reported it.</summary>
public sealed class ServerStatusModel : BaseViewModel
{
    // null until the site first answers or fails to.
    private bool? _reachable;

    /// <summary>"online", "offline" or "maintenance" from the site; "unknown" while the site has not answered.</summary>
    public string Status { get; private set; } = "unknown";
    public int Players { get; private set; }
    public int MaxPlayers { get; private set; }
    public FiveMServerAddress? GameServerAddress { get; private set; }

    public bool IsOnline => Status == "online";

    public string StatusLabel => _reachable switch
    {
        null => "Проверка…",
        false => "Нет связи",
        _ => Status switch
        {
            "online" => "Онлайн",
            "maintenance" => "Техработы",
            _ => "Оффлайн",
        },
    };

    public string PlayersText => IsOnline ? $"{Players} / {MaxPlayers}" : "—";

    public void Apply(string status, int players, int maxPlayers, FiveMServerAddress? address)
    {
        _reachable = true;
        Status = status;
        Players = players;
        MaxPlayers = maxPlayers;
        GameServerAddress = address;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The site could not be reached: the last known address stays, the rest is unknown.</summary>
    public void SetUnreachable()
    {
        _reachable = false;
        Status = "unknown";
        Players = 0;
        MaxPlayers = 0;
        OnPropertyChanged(string.Empty);
    }
}
