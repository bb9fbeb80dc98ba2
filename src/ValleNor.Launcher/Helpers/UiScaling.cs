using System.Windows;

namespace ValleNor.Launcher.Helpers;

/// <summary>Fits the launcher's fixed design size to the window and the screen.</summary>
public static class UiScaling
{
    public const double DesignWidth = 1280;
    public const double DesignHeight = 760;

    /// <summary>The scale at which the design fills the window: never below 0.7 nor above 1.6.</summary>
    public static double Compute(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return 1.0;
        }

        return Math.Clamp(Math.Min(width / DesignWidth, height / DesignHeight), 0.7, 1.6);
    }

    /// <summary>The remembered size when it still fits the screen, else the design size within 90% of it.</summary>
    public static Size InitialSize(Size workArea, Size? remembered)
    {
        if (remembered is { } size && size.Width <= workArea.Width && size.Height <= workArea.Height)
        {
            return size;
        }

        var fit = Math.Min(1.0, Math.Min(workArea.Width * 0.9 / DesignWidth, workArea.Height * 0.9 / DesignHeight));
        return new Size(DesignWidth * fit, DesignHeight * fit);
    }
}
