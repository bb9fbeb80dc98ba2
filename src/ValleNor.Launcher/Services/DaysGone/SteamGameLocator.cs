using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static partial class SteamGameLocator
    {
        public static string? FindWin64Directory()
        {
            string text;
            foreach (string item in EnumerateLibraries())
            {
                text = Path.Combine(item, "steamapps", "common", "Days Gone", "BendGame\\Binaries\\Win64\\DaysGone.exe");
                if (File.Exists(text))
                {
                    return Path.GetDirectoryName(text);
                }
            }

            return null;
        }

        private static IEnumerable<string> EnumerateLibraries()
        {
            using RegistryKey steamKey = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
            if (!(steamKey?.GetValue("SteamPath") is string text) || string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            text = Path.GetFullPath(text);
            yield return text;
            string path;
            path = Path.Combine(text, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(path))
            {
                yield break;
            }

            string input;
            try
            {
                input = File.ReadAllText(path);
            }
            catch (IOException)
            {
                yield break;
            }

            foreach (Match item in LibraryPathRegex().Matches(input))
            {
                yield return item.Groups[1].Value.Replace("\\\\", "\\");
            }
        }

        [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
        private static partial Regex LibraryPathRegex();
    }
}
