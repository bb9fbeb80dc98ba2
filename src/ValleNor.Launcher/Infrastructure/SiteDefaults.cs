namespace ValleNor.Launcher.Infrastructure;

/// <summary>
/// The ValleNor site the launcher talks to. The environment variable <c>VALLENOR_SITE_URL</c> replaces
/// its address, so runs and tests reach a local stand-in instead.
/// </summary>
public static class SiteDefaults
{
    private const string SiteUrl = "https://vallenor.example/";

    public static Uri BaseAddress { get; } = new(
        (Environment.GetEnvironmentVariable("VALLENOR_SITE_URL") is { Length: > 0 } url ? url : SiteUrl).TrimEnd('/') + "/");

    public static TimeSpan StatusRefreshInterval { get; } = TimeSpan.FromMinutes(1);

    public static TimeSpan NewsRefreshInterval { get; } = TimeSpan.FromMinutes(15);

    public static Uri Endpoint(string path) => new(BaseAddress, path);
}
