/*
 * Connects view events to a LoginViewModel found in DataContext: it copies the password on each
 * change, submits on Enter, and clears or focuses the inputs when visibility changes.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Pages;

public partial class LoginPage : UserControl
{
    public LoginPage()
    {
        InitializeComponent();

        // PasswordBox does not support proper binding; the ViewModel receives
        // the value through this handler.
        PasswordBox.PasswordChanged += (_, _) =>
        {
            if (DataContext is LoginViewModel viewModel)
            {
                viewModel.Password = PasswordBox.Password;
            }
        };

        KeyDown += (_, e) =>
        {
            // Checking CanExecute first stops Enter from running the command while it is disabled.
            if (e.Key == Key.Enter && DataContext is LoginViewModel viewModel && viewModel.SubmitCommand.CanExecute(null))
            {
                viewModel.SubmitCommand.Execute(null);
            }
        };

        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // Hiding the page leaves no password in the box.
                PasswordBox.Clear();
            }
            else
            {
                // Focus is deferred through the dispatcher because the box may not accept focus
                // yet when visibility flips.
                Dispatcher.InvokeAsync(() => LoginBox.Focus());
            }
        };
    }
}
