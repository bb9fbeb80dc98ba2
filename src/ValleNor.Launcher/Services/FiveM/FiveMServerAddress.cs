/*
 * Parses "host" or "host:port" text into a FiveM address and writes it back in the host:port form
 * used in the connect link.
 */
using System.Diagnostics.CodeAnalysis;
using ValleNor.Launcher.Security;

namespace ValleNor.Launcher.Services.FiveM;

/// <summary>A FiveM server as host:port; the port is 30120 when left out.</summary>
public sealed record FiveMServerAddress(string Host, int Port)
{
    public const int DefaultPort = 30120;

    public static bool TryParse(string? text, [NotNullWhen(true)] out FiveMServerAddress? address)
    {
        address = null;
        var value = text?.Trim() ?? string.Empty;
        // Text the host-port pattern rejects fails here, before any splitting.
        if (!RegexCache.HostPortRegex().IsMatch(value))
        {
            return false;
        }

        // Without a colon the whole text is the host, and the port becomes 30120.
        var colon = value.IndexOf(':');
        if (colon < 0)
        {
            address = new FiveMServerAddress(value, DefaultPort);
            return true;
        }

        // A port that does not parse, or lies outside 1 to 65535, fails the whole parse: "host:0"
        // and "host:70000" both return false.
        if (!int.TryParse(value[(colon + 1)..], out var port) || port is < 1 or > 65535)
        {
            return false;
        }

        address = new FiveMServerAddress(value[..colon], port);
        return true;
    }

    /// <summary>
    /// The port is always written, so a parsed "host" prints as "host:30120".
    /// </summary>
    public override string ToString() => $"{Host}:{Port}";
}
