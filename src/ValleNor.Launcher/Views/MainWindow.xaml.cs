/*
 * Runs the launcher's main window. It sizes itself from the screen work area and saved settings,
 * turns view-model requests (minimize, maximize toggle, close, scale change) into window actions,
 * and rescales its content whenever its size changes. A top strip, whose height grows with the
 * current scale, handles dragging and double-click maximize. On closing, the restored size and
 * maximized flag go back to the view model. The view model must exist before ApplyInitialSize
 * runs, because that method reads its settings.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Height of the top band that acts as a title bar, in unscaled units. The hit test multiplies
    /// it by _scale.
    /// </summary>
    private const double DragStripHeight = 76;

    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// The last applied content scale, used by the drag hit test. It stays 1 until the first
    /// SizeChanged.
    /// </summary>
    private double _scale = 1.0;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainWindowViewModel();

        ApplyInitialSize();

        _viewModel.MinimizeRequested += () => WindowState = WindowState.Minimized;
        _viewModel.ToggleMaximizeRequested += ToggleMaximize;
        _viewModel.CloseRequested += Close;
        _viewModel.InterfaceScaleChanged += ApplyScale;
        DataContext = _viewModel;

        StateChanged += (_, _) =>
        {
            // When maximized, the frame is inset by the system resize border. When restored, the
            // inset is removed and the icon is updated to match the new state.
            Frame.Margin = WindowState == WindowState.Maximized
                ? SystemParameters.WindowResizeBorderThickness
                : new Thickness(0);
            _viewModel.RefreshWindowStateIcon();
        };

        Activated += (_, _) => _viewModel.RefreshServerStatus();
        SizeChanged += (_, _) => ApplyScale();
        Closing += (_, _) => RememberSize();
    }

    private void ApplyInitialSize()
    {
        var work = SystemParameters.WorkArea;
        // The minimum size is 900x580, unless the work area is smaller. This keeps the minimum
        // from ever exceeding the screen.
        MinWidth = Math.Min(900, work.Width);
        MinHeight = Math.Min(580, work.Height);

        var settings = _viewModel.Settings;
        // A size counts as remembered only if both width and height were saved. Otherwise the
        // value is null and UiScaling chooses the size.
        var remembered = settings.WindowWidth is { } width && settings.WindowHeight is { } height
            ? new Size(width, height)
            : (Size?)null;
        var size = UiScaling.InitialSize(new Size(work.Width, work.Height), remembered);
        Width = size.Width;
        Height = size.Height;

        if (settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
            Frame.Margin = SystemParameters.WindowResizeBorderThickness;
        }
    }

    private void ApplyScale()
    {
        _scale = UiScaling.Compute(ActualWidth, ActualHeight) * _viewModel.Settings.InterfaceScale;
        UiScale.ScaleX = _scale;
        UiScale.ScaleY = _scale;
        // Scales within 0.02 of 1 use Display text formatting for crisp glyphs, and other scales
        // use Ideal. For example, 1.01 gives Display and 1.25 gives Ideal.
        TextOptions.SetTextFormattingMode(Frame, Math.Abs(_scale - 1) < 0.02
            ? TextFormattingMode.Display
            : TextFormattingMode.Ideal);
    }

    private void RememberSize()
    {
        // RestoreBounds holds the normal-state size even while the window is maximized, so the
        // saved size is the restored one.
        var restore = RestoreBounds;
        if (restore.IsEmpty || restore.Width <= 0 || restore.Height <= 0)
        {
            return;
        }

        _viewModel.SaveWindowState(restore.Width, restore.Height, WindowState == WindowState.Maximized);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Only pressed left clicks inside the scaled strip are handled. For example, at scale 1.5
        // the strip is 114 units tall.
        if (e.ButtonState != MouseButtonState.Pressed ||
            e.GetPosition(this).Y > DragStripHeight * _scale)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximize();
        }
        else
        {
            DragMove();
        }
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        _viewModel.RefreshWindowStateIcon();
    }
}
