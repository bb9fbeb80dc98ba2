namespace ValleNor.Launcher.Services.Discord;

/// <summary>
/// Presence — что видно в профиле Discord. Картинки, загруженные в ассеты
/// приложения Discord (logo), указываются здесь по имени.
/// </summary>
public sealed record DiscordActivity(
	string Details,
	string State,
	DateTimeOffset? StartedAt,
	string LargeImage,
	string LargeImageText);
