namespace ValleNor.Launcher.ViewModels;

/// <summary>One entry of the launcher scale choice.</summary>
public sealed record ScaleOption(string Label, double Value);

/// <summary>One screen the launcher can open on.</summary>
public sealed record StartPageOption(string Label, string Key);
