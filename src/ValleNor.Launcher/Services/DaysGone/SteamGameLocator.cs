/*
 * Looks for a Steam install of Days Gone. It tries each Steam library in turn and returns the
 * Win64 folder of the first one that holds DaysGone.exe, or null if none does.
 */
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static partial class SteamGameLocator
    {
        public static string? FindWin64Directory()
        {
            foreach (string library in EnumerateLibraries())
            {
                string gameExe = Path.Combine(library, "steamapps", "common", "Days Gone", "BendGame\\Binaries\\Win64\\DaysGone.exe");
                if (File.Exists(gameExe))
                {
                    return Path.GetDirectoryName(gameExe);
                }
            }

            return null;
        }

        private static IEnumerable<string> EnumerateLibraries()
        {
            using RegistryKey? steamKey = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
            // With no Steam path in the current user's registry, there are no libraries to search
            // at all.
            if (steamKey?.GetValue("SteamPath") is not string steamPath || string.IsNullOrWhiteSpace(steamPath))
            {
                yield break;
            }

            steamPath = Path.GetFullPath(steamPath);
            // The Steam folder itself is the first library, tried before the ones listed in
            // libraryfolders.vdf.
            yield return steamPath;
            string libraryFolders = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(libraryFolders))
            {
                yield break;
            }

            string input;
            try
            {
                input = File.ReadAllText(libraryFolders);
            }
            catch (IOException)
            {
                yield break;
            }

            // Each "path" entry in the file names a library. The file writes every backslash
            // twice, and the Replace below undoes that.
            foreach (Match match in LibraryPathRegex().Matches(input))
            {
                yield return match.Groups[1].Value.Replace("\\\\", "\\");
            }
        }

        /// <summary>
        /// Captures the quoted value that follows a "path" key.
        /// </summary>
        [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
        private static partial Regex LibraryPathRegex();
    }
}
