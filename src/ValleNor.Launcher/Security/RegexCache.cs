/*
 * Holds the regular expressions the launcher uses to check hashes, slugs, environment variable
 * names and host:port strings, and to pick paths and Markdown headings, bullets and images out of
 * text; each is a partial method whose body the GeneratedRegex attribute supplies.
 */
namespace ValleNor.Launcher.Security;

/// <summary>
/// Pre-allocated compiled regex instances for launcher validation, display, and manifest parsing.
/// </summary>
internal static partial class RegexCache
{
    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase digest fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f]{64}$")]
    internal static partial System.Text.RegularExpressions.Regex Sha256HexRegex();

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    internal static partial System.Text.RegularExpressions.Regex SlugRegex();

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z_]{1,16}$")]
    internal static partial System.Text.RegularExpressions.Regex EnvVarNameRegex();

    /// <summary>
    /// The host must start with a letter or digit and is at most 253 characters; a port, if
    /// present, is 1 to 5 digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9.\-]{0,252}(:\d{1,5})?$")]
    internal static partial System.Text.RegularExpressions.Regex HostPortRegex();

    /// <summary>
    /// Group 1 captures the quoted value, so "path"  "D:\Games" yields D:\Games.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    internal static partial System.Text.RegularExpressions.Regex QuotedPathRegex();

    /// <summary>
    /// Group 1 is the text after the hashes, so "## Notes" yields Notes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^#{1,6}\s*(.*)$")]
    internal static partial System.Text.RegularExpressions.Regex MarkdownHeadingRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"^[-+*]\s+(.*)$")]
    internal static partial System.Text.RegularExpressions.Regex MarkdownBulletRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"!\[[^\]]*\]\([^)]*\)")]
    internal static partial System.Text.RegularExpressions.Regex MarkdownImageRegex();
}
