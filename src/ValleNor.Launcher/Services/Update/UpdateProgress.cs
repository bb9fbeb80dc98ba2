/*
 * Carries an update stage and its completion fraction, plus a display text for the UI.
 */
namespace ValleNor.Launcher.Services.Update;

public sealed record UpdateProgress(UpdateStage Stage, double Fraction)
{
    /// <summary>
    /// The percentage is truncated, so a Fraction of 0.457 shows as 45%.
    /// </summary>
    public string Text => Stage switch
    {
        UpdateStage.Downloading => $"Загрузка {(int)(Fraction * 100)}%",
        UpdateStage.Verifying => "Проверка файла…",
        _ => "Подготовка…"
    };
}
