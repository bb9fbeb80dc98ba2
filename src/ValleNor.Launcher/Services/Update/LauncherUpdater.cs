using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services.Update;

/// <summary>
/// Downloads a launcher package (a zip of the launcher's folder), checks it is the offered version,
/// and installs it over the running launcher, which then restarts.
/// </summary>
public sealed class LauncherUpdater
{
    private const string ExecutableName = "ValleNor.Launcher.exe";
    private const string AssemblyFileName = "ValleNor.Launcher.dll";
    private const long MaxPackageBytes = 300L * 1024 * 1024;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly LoggingService _logger;

    public LauncherUpdater(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>The running executable, or null when it is unknown.</summary>
    public static string? CurrentExecutable => Environment.ProcessPath;

    /// <summary>Only the launcher's own exe can be swapped; under <c>dotnet</c> or a debugger host it cannot.</summary>
    public static bool CanSelfUpdate =>
        CurrentExecutable is { } path && string.Equals(Path.GetFileName(path), ExecutableName, StringComparison.OrdinalIgnoreCase);

    private static string StagingDirectory => Path.Combine(AppPaths.LauncherDirectory, "update");

    /// <summary>Removes what the last update left: the swapped-out files and the staging folder.</summary>
    public static void CleanupAfterUpdate(LoggingService logger)
    {
        try
        {
            if (CurrentExecutable is { } executable && Path.GetDirectoryName(executable) is { } directory)
            {
                foreach (var backup in Directory.EnumerateFiles(directory, "*.old", SearchOption.AllDirectories))
                {
                    ExeSwapper.TryDeleteBackup(backup[..^".old".Length]);
                }
            }

            if (Directory.Exists(StagingDirectory))
            {
                Directory.Delete(StagingDirectory, recursive: true);
                logger.Info("Update leftovers removed.");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning("Update leftovers could not be removed: " + exception.Message);
        }
    }

    /// <summary>
    /// Downloads the package over HTTPS and unpacks it into the staging folder, which it returns.
    /// A broken archive, or one without the launcher of <paramref name="version"/>, is an <see cref="InvalidDataException"/>.
    /// </summary>
    public async Task<string> StageAsync(Uri url, Version version, IProgress<UpdateProgress> progress)
    {
        progress.Report(new UpdateProgress(UpdateStage.Preparing, 0));
        if (Directory.Exists(StagingDirectory))
        {
            Directory.Delete(StagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(StagingDirectory);
        var archive = Path.Combine(StagingDirectory, "package.zip");
        var root = Path.Combine(StagingDirectory, "package");

        using (var response = await HttpsRequestService.GetAsync(
                   Http, url, HttpCompletionOption.ResponseHeadersRead, cancellationToken: CancellationToken.None))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            if (total > MaxPackageBytes)
            {
                throw new InvalidDataException("Файл обновления слишком большой.");
            }

            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(archive);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                received += read;
                if (received > MaxPackageBytes)
                {
                    throw new InvalidDataException("Файл обновления слишком большой.");
                }

                await target.WriteAsync(buffer.AsMemory(0, read));
                progress.Report(new UpdateProgress(UpdateStage.Downloading, total > 0 ? (double)received / total.Value : 0));
            }
        }

        progress.Report(new UpdateProgress(UpdateStage.Verifying, 1));
        ZipFile.ExtractToDirectory(archive, root);
        Verify(root, version);
        _logger.Info($"Launcher {version} staged in '{root}'.");
        return root;
    }

    /// <summary>
    /// Swaps every file of the package in beside the running exe, starts the new launcher, and rolls the
    /// swapped files back if any step fails. The old files are removed at the next start.
    /// </summary>
    public void InstallAndRestart(string root)
    {
        var executable = CurrentExecutable ?? throw new InvalidOperationException("Путь к лаунчеру неизвестен.");
        var directory = Path.GetDirectoryName(executable)!;
        var swapped = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(directory, Path.GetRelativePath(root, file));
                if (File.Exists(target))
                {
                    ExeSwapper.Swap(target, file);
                    swapped.Add(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target);
                }
            }

            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false })?.Dispose();
            _logger.Info("Launcher updated; restarting.");
        }
        catch
        {
            swapped.ForEach(ExeSwapper.Rollback);
            throw;
        }
    }

    private static void Verify(string root, Version version)
    {
        var assembly = Path.Combine(root, AssemblyFileName);
        if (!File.Exists(Path.Combine(root, ExecutableName)) || !File.Exists(assembly))
        {
            throw new InvalidDataException("В обновлении нет файлов лаунчера.");
        }

        Version? packaged;
        try
        {
            packaged = AssemblyName.GetAssemblyName(assembly).Version;
        }
        catch (BadImageFormatException)
        {
            packaged = null;
        }

        if (packaged is null || packaged.Major != version.Major || packaged.Minor != version.Minor || packaged.Build != version.Build)
        {
            throw new InvalidDataException($"Файл обновления не версии {version.Major}.{version.Minor}.{version.Build}.");
        }
    }
}
