namespace ValleNor.Launcher.Models;

public enum DialogType
{
    Info,
    Warning,
    Error,
    Confirm,
}

public enum LauncherState
{
    Ready,
    StartingGame,
}

/// <summary>What the profile page can show of the account's characters.</summary>
public enum ProfileDataState
{
    Loading,
    Loaded,
    Empty,
    Unavailable,
}
