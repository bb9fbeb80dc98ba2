namespace ValleNor.Launcher.Services.Account;

public enum WhitelistStatus
{
    None,
    Pending,
    Approved,
    Rejected,
}

/// <summary>The account's white-list standing as the site reports it; <see cref="Allowed"/> decides entry.</summary>
public sealed record WhitelistState(bool Enabled, bool Allowed, WhitelistStatus Status, string? Reason, string? Note);

/// <summary>What the player sends to be let onto the white list.</summary>
public sealed record WhitelistApplication(string CharacterName, int Age, string Experience, string About);
