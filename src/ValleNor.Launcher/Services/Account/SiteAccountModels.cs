namespace ValleNor.Launcher.Services.Account;

/// <summary>The site account a successful sign-in identified; never carries the token itself.</summary>
public sealed record AccountUser(string Id, string Username, string Role);

/// <summary>
/// The outcome of a site call, so callers can tell a wrong password (Rejected) from a dead
/// session (Unauthorized) from a site that cannot be reached (Unreachable).
/// </summary>
public enum AccountCallStatus
{
    Ok,
    Rejected,
    Unauthorized,
    Unreachable,
}

public sealed record AccountCallResult<T>(AccountCallStatus Status, T? Value, string? Message);
