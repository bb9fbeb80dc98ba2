/*
 * Builds a borderless modal dialog in code and returns whether the user pressed the confirm
 * button. Show and ShowConfirm both go through ShowDialog, which picks an accent colour from the
 * DialogType, puts an accent label, title, message and button row inside a rounded Border, and
 * blocks until the window closes. A local flag captured by the confirm button's handler is the
 * only thing that sets the result, so closing the dialog any other way returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValleNor.Launcher.Models;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace ValleNor.Launcher.Services;

/// <summary>
/// Премиальное модальное окно лаунчера вместо системного MessageBox.
/// </summary>
public sealed class LauncherDialogService
{
    public bool Show(string title, string message, DialogType type = DialogType.Info)
    {
        // The cancel text passed here only shows up for Confirm, because ShowDialog adds a cancel
        // button for that type alone. Info, Warning and Error dialogs get a single button.
        var confirmText = type == DialogType.Confirm ? "Продолжить" : "Понятно";
        return ShowDialog(title, message, type, confirmText, "Отмена");
    }

    public bool ShowConfirm(string title, string message, string confirmText, string cancelText)
    {
        return ShowDialog(title, message, DialogType.Confirm, confirmText, cancelText);
    }

    private static bool ShowDialog(string title, string message, DialogType type, string confirmText, string cancelText)
    {
        // Warning and Confirm share one accent. Info and any other enum value fall through to the
        // default.
        var accent = type switch
        {
            DialogType.Error => Color.FromRgb(226, 77, 77),
            DialogType.Warning or DialogType.Confirm => Color.FromRgb(217, 84, 44),
            _ => Color.FromRgb(61, 220, 132)
        };

        // The size is fixed and the window cannot be resized, so the message area does not grow
        // with long text.
        var window = CreateWindow(title, 430, 250);
        // Captured by the confirm button's closure. It stays false unless that button is clicked.
        var result = false;
        var root = CreateRoot();
        var content = new StackPanel();

        content.Children.Add(CreateEyebrow(accent));
        content.Children.Add(CreateTitle(title));
        content.Children.Add(CreateMessage(message));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // The cancel button is added first so it sits to the left of the confirm button in the
        // right-aligned row. It only closes the window, which leaves result false.
        if (type == DialogType.Confirm)
        {
            var cancelButton = CreateButton(cancelText, false);
            cancelButton.Click += (_, _) => window.Close();
            buttons.Children.Add(cancelButton);
        }

        var okButton = CreateButton(confirmText, true);
        // The left margin spaces the confirm button from the cancel button. It is also applied
        // when the confirm button is the only one.
        okButton.Margin = new Thickness(10, 0, 0, 0);
        okButton.Click += (_, _) =>
        {
            // The flag is set before Close so it already holds true when ShowDialog returns below.
            result = true;
            window.Close();
        };
        buttons.Children.Add(okButton);

        content.Children.Add(buttons);
        root.Child = content;
        window.Content = root;
        // This blocks the caller until the window closes, so result is read only after the user
        // has acted.
        window.ShowDialog();

        return result;
    }

    /// <summary>
    /// A window without chrome, with a transparent background and AllowsTransparency, leaves only
    /// the rounded Border visible. WPF requires WindowStyle.None when AllowsTransparency is true.
    /// CenterOwner positions the window relative to the Owner, which is the application's main
    /// window.
    /// </summary>
    private static Window CreateWindow(string title, double width, double height)
    {
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.Transparent,
            AllowsTransparency = true,
            Owner = Application.Current.MainWindow,
            ShowInTaskbar = false
        };

        return window;
    }

    /// <summary>
    /// Because the window itself is transparent, this border supplies the visible background,
    /// outline and rounded corners.
    /// </summary>
    private static Border CreateRoot() => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(12, 16, 20)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(30, 35, 42)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(24)
    };

    /// <summary>
    /// This label always shows the same fixed text. It is the only element tinted with the type's
    /// accent.
    /// </summary>
    private static TextBlock CreateEyebrow(Color accent) => new()
    {
        Text = "ValleNor",
        Foreground = new SolidColorBrush(accent),
        FontSize = 13,
        FontWeight = FontWeights.SemiBold
    };

    private static TextBlock CreateTitle(string title) => new()
    {
        Text = title,
        Foreground = new SolidColorBrush(Color.FromRgb(244, 246, 248)),
        FontSize = 22,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 10, 0, 0)
    };

    private static TextBlock CreateMessage(string message) => new()
    {
        Text = message,
        Foreground = new SolidColorBrush(Color.FromRgb(170, 180, 192)),
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 21,
        Margin = new Thickness(0, 12, 0, 22)
    };

    /// <summary>
    /// The primary background uses the same colour value as the Warning and Confirm accent,
    /// whatever the dialog type.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        return new Button
        {
            Content = text,
            MinWidth = 110,
            Height = 38,
            Padding = new Thickness(16, 0, 16, 0),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(primary
                ? Color.FromRgb(217, 84, 44)
                : Color.FromRgb(21, 28, 36)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 35, 42)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }
}
