using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValleNor.Launcher.Helpers;

/// <summary>
/// The entrance animation of a page or card: <c>helpers:Reveal.IsAnimated="True"</c> fades it in and lifts it
/// into place when it is loaded. Skipped while <see cref="Enabled"/> is off (the "animations" setting).
/// </summary>
public static class Reveal
{
    public static bool Enabled { get; set; } = true;

    public static readonly DependencyProperty IsAnimatedProperty = DependencyProperty.RegisterAttached(
        "IsAnimated", typeof(bool), typeof(Reveal), new PropertyMetadata(false, OnIsAnimatedChanged));

    public static bool GetIsAnimated(DependencyObject element) => (bool)element.GetValue(IsAnimatedProperty);

    public static void SetIsAnimated(DependencyObject element, bool value) => element.SetValue(IsAnimatedProperty, value);

    private static void OnIsAnimatedChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is FrameworkElement framework && e.NewValue is true)
        {
            framework.Loaded += (_, _) => Play(framework);
        }
    }

    private static void Play(FrameworkElement element)
    {
        if (!Enabled)
        {
            return;
        }

        var duration = TimeSpan.FromMilliseconds(280);
        var lift = new TranslateTransform(0, 12);
        element.RenderTransform = lift;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration));
        lift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(12, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
