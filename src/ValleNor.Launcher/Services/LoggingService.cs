/*
 * Appends timestamped lines to a per-day log file in the launcher's logs directory. The file name
 * is fixed from the date when the service is constructed, so an instance that runs past midnight
 * keeps writing to the same file. All writes are serialized through a single lock.
 */
using System.IO;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services;

public sealed class LoggingService
{
    private readonly string _logPath;
    /// <summary>
    /// Keeps concurrent calls from interleaving their appends to the same file, since each append
    /// opens and closes the file.
    /// </summary>
    private readonly object _sync = new();

    public LoggingService()
    {
        AppPaths.EnsureDirectories();
        _logPath = Path.Combine(AppPaths.LogsDirectory, $"launcher-{DateTime.Now:yyyy-MM-dd}.log");
    }

    public string LogsDirectory => AppPaths.LogsDirectory;

    public void Info(string message) => Write("INFO", message);

    public void Warning(string message) => Write("WARNING", message);

    public void Error(string message, Exception? exception = null)
    {
        // The exception's ToString text, including its type and stack trace, goes on a new line
        // after the message.
        Write("ERROR", exception is null ? message : $"{message}{Environment.NewLine}{exception}");
    }

    private void Write(string level, string message)
    {
        lock (_sync)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}";
            File.AppendAllText(_logPath, line);
        }
    }
}
