using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>One game the launcher can start.</summary>
public sealed record GameInfo(string Id, string Title, string Description);

/// <summary>The games on offer and the one the play button starts.</summary>
public sealed class GameCatalogModel : BaseViewModel
{
    private GameInfo _selected;

    public GameCatalogModel()
    {
        _selected = Games[0];
    }

    public IReadOnlyList<GameInfo> Games { get; } =
    [
        new("gta5", "GTA V (FiveM)", "Ролевой сервер ValleNor на GTA V через клиент FiveM."),
        new("days-gone", "Days Gone", "Мультиплеерный мод Days Gone: клиент dgmp ставит лаунчер."),
    ];

    /// <summary>Says which game was chosen (the window's toast).</summary>
    public Action<string>? Notify { get; set; }

    public GameInfo Selected
    {
        get => _selected;
        set
        {
            if (value is not null && SetProperty(ref _selected, value))
            {
                Notify?.Invoke($"Выбрана игра: {value.Title}");
            }
        }
    }
}
