/*
 * Finds the Days Gone Win64 folder, which is the folder holding DaysGone.exe with a Content folder
 * two levels up. A folder the player picked is remembered in daysgone_path.txt under the launcher
 * directory and wins while it still passes that check; otherwise the Steam libraries are searched.
 * Pick and Ask both show a file dialog and save the chosen folder: Pick reports why a choice was
 * refused, while Ask only returns null. Describe gives the text shown for the current location,
 * and ForgetSaved removes the saved choice.
 */
using Microsoft.Win32;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static class GameLocation
    {
        private static string SavedPathFile => Path.Combine(AppPaths.LauncherDirectory, "daysgone_path.txt");

        /// <summary>
        /// A saved path that fails the check is skipped here but stays on disk, so Describe can
        /// still name it.
        /// </summary>
        public static string? Resolve()
        {
            string? saved = ReadSaved();
            if (saved != null && IsValidWin64(saved))
            {
                return saved;
            }

            return SteamGameLocator.FindWin64Directory();
        }

        public static string Describe()
        {
            string? saved = ReadSaved();
            if (saved != null && IsValidWin64(saved))
            {
                return saved + "  (выбрана вручную)";
            }

            string? found = SteamGameLocator.FindWin64Directory();
            if (found != null)
            {
                return found + "  (найдена в Steam)";
            }

            // Reached only when the saved path fails the check and Steam has no copy of the game.
            if (saved != null)
            {
                return "Сохранённый путь больше не подходит: " + saved;
            }

            return "Не найдена: укажите DaysGone.exe";
        }

        /// <summary>
        /// Returns whether a Steam copy is still found once the saved choice is gone. Errors while
        /// deleting are ignored, so the file may remain.
        /// </summary>
        public static bool ForgetSaved()
        {
            try
            {
                if (File.Exists(SavedPathFile))
                {
                    File.Delete(SavedPathFile);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return SteamGameLocator.FindWin64Directory() != null;
        }

        public static (string? Win64, string? Error) Pick()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Укажите DaysGone.exe";
            dialog.Filter = "Days Gone (DaysGone.exe)|DaysGone.exe|Все файлы|*.*";
            dialog.CheckFileExists = true;
            // Cancelling returns neither a folder nor an error, so the caller can tell it apart
            // from a refused choice.
            if (dialog.ShowDialog() != true)
            {
                return (Win64: null, Error: null);
            }

            string? directoryName = Path.GetDirectoryName(dialog.FileName);
            // With the "all files" filter any file can be picked, so folders without DaysGone.exe
            // are rejected here.
            if (directoryName == null || !File.Exists(Path.Combine(directoryName, "DaysGone.exe")))
            {
                return (Win64: null, Error: "Выберите файл DaysGone.exe");
            }

            if (!IsValidWin64(directoryName))
            {
                return (Win64: null, Error: "Это не папка игры: рядом с DaysGone.exe (BendGame\\Binaries\\Win64) должна быть папка Content двумя уровнями выше");
            }

            try
            {
                Directory.CreateDirectory(AppPaths.LauncherDirectory);
                File.WriteAllText(SavedPathFile, directoryName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A folder that passed the check is still not returned when it cannot be saved.
                return (Win64: null, Error: "Не удалось запомнить путь");
            }

            return (Win64: directoryName, Error: null);
        }

        public static string? CurrentOrNull()
        {
            return Resolve();
        }

        public static string? Ask()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Укажите DaysGone.exe";
            dialog.Filter = "Days Gone (DaysGone.exe)|DaysGone.exe|Все файлы|*.*";
            dialog.CheckFileExists = true;
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            string? directoryName = Path.GetDirectoryName(dialog.FileName);
            if (directoryName == null || !IsValidWin64(directoryName))
            {
                return null;
            }

            // Unlike Pick, a failure to save still returns the folder, which then holds only for
            // this call.
            try
            {
                Directory.CreateDirectory(AppPaths.LauncherDirectory);
                File.WriteAllText(SavedPathFile, directoryName);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return directoryName;
        }

        private static bool IsValidWin64(string directory)
        {
            if (File.Exists(Path.Combine(directory, "DaysGone.exe")))
            {
                // For example, ...\Days Gone\BendGame\Binaries\Win64 passes when ...\Days
                // Gone\BendGame\Content exists.
                return Directory.Exists(Path.Combine(directory, "..", "..", "Content"));
            }

            return false;
        }

        private static string? ReadSaved()
        {
            try
            {
                return File.Exists(SavedPathFile) ? File.ReadAllText(SavedPathFile).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
