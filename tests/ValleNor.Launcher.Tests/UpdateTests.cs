/*
 * Tests LauncherUpdater and ExeSwapper. LauncherUpdater downloads a package, checks that it holds
 * the launcher of the offered version and returns the staged folder. ExeSwapper puts a new exe in
 * place and keeps a backup it can roll back to.
 */
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Services.Update;

namespace ValleNor.Launcher.Tests;

public sealed class UpdateTests
{
    private static readonly Uri Package = SiteDefaults.Endpoint("download/launcher-1.4.0.zip");
    private readonly LauncherUpdater _updater = new(Shared.Logger);
    private readonly List<UpdateProgress> _progress = [];

    [Fact]
    public async Task PackageOfTheOfferedVersionIsStaged()
    {
        var root = await _updater.StageAsync(Package, new Version(1, 4, 0), new SyncProgress(_progress));

        Assert.True(File.Exists(Path.Combine(root, "ValleNor.Launcher.exe")));
        Assert.Contains(_progress, p => p.Stage == UpdateStage.Downloading);
        // Verifying must be the last stage reported.
        Assert.Equal(UpdateStage.Verifying, _progress[^1].Stage);
    }

    [Fact]
    public async Task BrokenArchiveIsInvalidData()
    {
        // The register address does not serve an archive, so staging must fail with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _updater.StageAsync(SiteDefaults.Endpoint("register"), new Version(1, 4, 0), new SyncProgress(_progress)));
    }

    [Fact]
    public async Task ArchiveWithoutTheLauncherOfThatVersionIsInvalidData()
    {
        // The real package asked for as version 1.5.0 must fail too, since it holds the 1.4.0
        // launcher.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _updater.StageAsync(Package, new Version(1, 5, 0), new SyncProgress(_progress)));
    }

    [Fact]
    public void SwapPutsTheNewFileInPlaceAndRollbackBringsTheOldBack()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var current = Path.Combine(folder, "ValleNor.Launcher.exe");
        var fresh = Path.Combine(folder, "new.exe");
        File.WriteAllText(current, "old");
        File.WriteAllText(fresh, "new");

        // Swap returns the backup path, which holds the old contents after the swap.
        var backup = ExeSwapper.Swap(current, fresh);
        Assert.Equal("new", File.ReadAllText(current));
        Assert.Equal("old", File.ReadAllText(backup));

        // Rollback restores the old contents and deletes the backup.
        ExeSwapper.Rollback(current);
        Assert.Equal("old", File.ReadAllText(current));
        Assert.False(File.Exists(backup));

        // Swapping in a missing file throws an IOException and leaves the current exe unchanged.
        Assert.ThrowsAny<IOException>(() => ExeSwapper.Swap(current, Path.Combine(folder, "missing.exe")));
        Assert.Equal("old", File.ReadAllText(current));
    }

    /// <summary>Reports at once, so the test sees every stage before StageAsync returns.</summary>
    private sealed class SyncProgress(List<UpdateProgress> seen) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => seen.Add(value);
    }
}
