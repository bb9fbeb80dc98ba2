/*
 * Names the phases LauncherUpdater.StageAsync reports, in that order.
 */
namespace ValleNor.Launcher.Services.Update;

public enum UpdateStage
{
    Preparing,
    Downloading,
    Verifying,
}
