/*
 * Tracks whether a launcher newer than the running one is offered, and the text and progress shown
 * while it installs. Offer takes the site's version and link on each status refresh and raises
 * change notices only when the offer actually changes. Report and Fail then drive the text and bar
 * during an install.
 */
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Models;

/// <summary>A newer launcher the site offers, and how its installation goes.</summary>
public sealed class LauncherUpdateModel(Version current) : BaseViewModel
{
    private string _text = string.Empty;
    private double _progress;

    public Version Current { get; } = current;
    public Version? LatestVersion { get; private set; }
    public Uri? DownloadUrl { get; private set; }

    public bool IsAvailable => LatestVersion is not null && DownloadUrl is not null;

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    /// <summary>How far the download has gone, 0 to 1.</summary>
    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>Takes the site's latest version; only one newer than the running launcher is offered.</summary>
    public void Offer(Version? latest, Uri? downloadUrl)
    {
        // An offer counts only with both a version and a link and a strictly greater version: with
        // 1.2.0 running, 1.2.0 clears the offer and 1.3.0 keeps it.
        var newer = latest is not null && downloadUrl is not null && latest > Current;
        var (version, url) = newer ? (latest, downloadUrl) : (null, null);
        // Repeated refreshes with the same answer return here, so the progress of a download under
        // way is not reset to 0.
        if (version == LatestVersion && url == DownloadUrl)
        {
            return;
        }

        LatestVersion = version;
        DownloadUrl = url;
        Progress = 0;
        Text = version is null ? string.Empty : $"Доступна версия {version.Major}.{version.Minor}.{version.Build}";
        // These three have private setters that raise no notice of their own, so they are
        // announced here by hand.
        OnPropertyChanged(nameof(LatestVersion));
        OnPropertyChanged(nameof(DownloadUrl));
        OnPropertyChanged(nameof(IsAvailable));
    }

    public void Report(string text, double fraction)
    {
        Text = text;
        Progress = fraction;
    }

    public void Fail(string reason)
    {
        // Progress drops back to 0 so the bar does not stay part-filled beside the failure text.
        Progress = 0;
        Text = "Обновление не удалось: " + reason;
    }
}
