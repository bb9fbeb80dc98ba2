/*
 * Stores the Days Gone server address the player typed in daysgone_server.txt under the launcher
 * directory, and turns it into the host:port the game is given. TrySave checks the text with
 * IsValid before writing it, and an empty entry deletes the file. Resolve reads the file back,
 * falls back to a fixed default address when the file is missing, blank or no longer valid, and
 * adds port 7777 when no port was given. File errors never escape: failed reads give null and
 * failed writes give false.
 */
using System.Text.RegularExpressions;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static partial class DaysGoneServer
    {
        private static string SavedFile => Path.Combine(AppPaths.LauncherDirectory, "daysgone_server.txt");

        /// <summary>
        /// Matches a host of letters, digits, dots and hyphens that starts with a letter or digit
        /// and is at most 253 characters long, with an optional colon and one to five digits. The
        /// pattern alone also admits ports such as 0 or 99999, so IsValid checks the range
        /// separately.
        /// </summary>
        [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.\\-]{0,252}(:\\d{1,5})?$")]
        private static partial Regex AddressPattern();

        public static string Resolve()
        {
            string? saved = ReadSaved();
            if (saved == null || !IsValid(saved))
            {
                return "203.0.113.10:7777";
            }

            return WithPort(saved);
        }

        public static string SavedText => ReadSaved() ?? string.Empty;

        public static bool IsValid(string text)
        {
            string trimmed = text.Trim();
            if (!AddressPattern().IsMatch(trimmed))
            {
                return false;
            }

            // The host part cannot hold a colon, so any colon found here comes before the port.
            // For example, "myhost:70000" passes the pattern but fails the 1–65535 check.
            int colon = trimmed.LastIndexOf(':');
            if (colon < 0)
            {
                return true;
            }

            return int.TryParse(trimmed.Substring(colon + 1), out int port) && port >= 1 && port <= 65535;
        }

        public static bool TrySave(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            try
            {
                // An empty entry means "use the default": the saved file is removed so that
                // Resolve falls back.
                if (trimmed.Length == 0)
                {
                    if (File.Exists(SavedFile))
                    {
                        File.Delete(SavedFile);
                    }

                    return true;
                }

                if (!IsValid(trimmed))
                {
                    return false;
                }

                Directory.CreateDirectory(AppPaths.LauncherDirectory);
                File.WriteAllText(SavedFile, trimmed);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string WithPort(string value)
        {
            // For example, "myhost" becomes "myhost:7777", and a value that already has a port is
            // kept as it is.
            if (!value.Contains(':'))
            {
                return $"{value}:7777";
            }

            return value;
        }

        private static string? ReadSaved()
        {
            try
            {
                if (!File.Exists(SavedFile))
                {
                    return null;
                }

                string text = File.ReadAllText(SavedFile).Trim();
                // A blank file counts as nothing saved.
                return text.Length != 0 ? text : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
