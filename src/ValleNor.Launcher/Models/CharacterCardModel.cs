/*
 * Turns one CharacterSummary into the ready-made Russian strings a profile card binds to. From
 * fills every text once, at creation, and the properties are init-only, so a changed character
 * needs a new card. PlayTime gives 45 minutes as "45 мин" and 75 as "1 ч 15 мин".
 */
using System.Globalization;
using ValleNor.Launcher.Services.Account;

namespace ValleNor.Launcher.Models;

/// <summary>One character card on the profile page.</summary>
public sealed class CharacterCardModel
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public required string FullName { get; init; }
    public required string Details { get; init; }
    public required string StaticIdText { get; init; }
    public required string PlayTimeText { get; init; }
    public required string LastPlayedText { get; init; }
    public string? LastPlace { get; init; }
    public string? Camp { get; init; }
    public string? AdmissionText { get; init; }

    /// <summary>
    /// The slot is shown one-based, so Slot 0 reads "слот 1". Any gender other than "female" reads
    /// as male. An admission value outside the four listed leaves AdmissionText null.
    /// </summary>
    public static CharacterCardModel From(CharacterSummary character) => new()
    {
        FullName = $"{character.FirstName} {character.LastName}",
        Details = $"{(character.Gender == "female" ? "Женщина" : "Мужчина")}, {character.Age} лет · слот {character.Slot + 1}",
        StaticIdText = $"ID {character.StaticId}",
        PlayTimeText = PlayTime(character.PlayMinutes),
        LastPlayedText = DateText(character.LastPlayedAt),
        LastPlace = character.LastPlace,
        Camp = character.Camp,
        AdmissionText = character.Admission switch
        {
            "waiting" => "Анкета ждёт проверки",
            "queued" => "Анкета в очереди",
            "rework" => "Анкета на доработке",
            "rejected" => "Анкета отклонена",
            _ => null,
        },
    };

    /// <summary>Play time as hours and minutes, e.g. "32 ч 10 мин".</summary>
    public static string PlayTime(int minutes) =>
        minutes < 60 ? $"{minutes} мин" : $"{minutes / 60} ч {minutes % 60} мин";

    /// <summary>
    /// Converts to the machine's local time before formatting; a missing date shows a dash.
    /// </summary>
    public static string DateText(DateTimeOffset? date) =>
        date?.ToLocalTime().ToString("d MMMM yyyy, HH:mm", Russian) ?? "—";
}
