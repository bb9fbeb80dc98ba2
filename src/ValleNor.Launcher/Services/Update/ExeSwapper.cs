using System.IO;

namespace ValleNor.Launcher.Services.Update;

/// <summary>
/// Замена запущенного исполняемого файла на Windows. Работающий EXE можно
/// переместить, но нельзя перезаписать: сначала он переименовывается в
/// &lt;путь&gt;.old, и уже на его месте появляется новая сборка. Отдельный PowerShell/cmd-helper
/// не нужен — старый процесс выходит, и .old удаляется при следующем запуске.
/// </summary>
public static class ExeSwapper
{
    public static string BackupPath(string executablePath) => executablePath + ".old";

    /// <summary>
    /// Заменяет <paramref name="currentExecutable"/> на <paramref name="newExecutable"/>.
    /// При ошибке копирования текущий файл возвращается на прежнее место.
    /// </summary>
    public static string Swap(string currentExecutable, string newExecutable)
    {
        var backup = BackupPath(currentExecutable);

        if (File.Exists(backup))
        {
            File.Delete(backup);
        }

        File.Move(currentExecutable, backup);

        try
        {
            File.Copy(newExecutable, currentExecutable, overwrite: false);
        }
        catch
        {
            Restore(currentExecutable, backup);
            throw;
        }

        return backup;
    }

    /// <summary>Откат: старая версия возвращается на место.</summary>
    public static void Rollback(string currentExecutable)
    {
        Restore(currentExecutable, BackupPath(currentExecutable));
    }

    /// <summary>
    /// Удаляет остаток прошлых обновлений. Не бросает: если файл занят
    /// антивирусом или дочерней игрой, чистка будет при следующем запуске.
    /// </summary>
    public static bool TryDeleteBackup(string currentExecutable)
    {
        var backup = BackupPath(currentExecutable);

        try
        {
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Restore(string currentExecutable, string backup)
    {
        if (!File.Exists(backup))
        {
            return;
        }

        if (File.Exists(currentExecutable))
        {
            File.Delete(currentExecutable);
        }

        File.Move(backup, currentExecutable);
    }
}
