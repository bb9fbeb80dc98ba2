using System.Diagnostics;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Infrastructure;
using ValleNor.Launcher.Services;
using ValleNor.Launcher.Services.Account;

namespace ValleNor.Launcher.ViewModels;

public sealed class LoginViewModel : BaseViewModel
{
    private readonly AccountService _accounts;
    private readonly LoggingService _logger;
    private string? _errorText;
    private bool _isBusy;
    private string _login = string.Empty;
    private bool _isCheckingSession = true;

    public LoginViewModel(AccountService accounts, LoggingService logger)
    {
        _accounts = accounts;
        _logger = logger;
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !IsBusy);
        OpenRegisterCommand = new RelayCommand(OpenRegisterPage);
    }

    public ICommand SubmitCommand { get; }
    public ICommand OpenRegisterCommand { get; }

    public string Login
    {
        get => _login;
        set => SetProperty(ref _login, value);
    }

    /// <summary>
    /// Lives in the code-behind PasswordBox, so it is not bindable — the
    /// view model only reads it when the form is submitted.
    /// </summary>
    public string Password { private get; set; } = string.Empty;

    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetProperty(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                ((AsyncRelayCommand)SubmitCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True while the launcher is still verifying a stored token on startup.
    /// The form stays hidden until the answer arrives, so a signed-in user
    /// does not see a login prompt flash before the profile screen appears.
    /// </summary>
    public bool IsCheckingSession
    {
        get => _isCheckingSession;
        private set
        {
            if (SetProperty(ref _isCheckingSession, value))
            {
                OnPropertyChanged(nameof(IsFormVisible));
            }
        }
    }

    public bool IsFormVisible => !IsCheckingSession;

    public async Task RestoreAsync()
    {
        try
        {
            await _accounts.RestoreAsync();
        }
        finally
        {
            IsCheckingSession = false;
        }
    }

    private async Task SubmitAsync()
    {
        // Nick and email are both accepted as the login.
        if (Login.Trim().Length < 3 || Password.Length < 8)
        {
            ErrorText = "Введите ник или email и пароль (не короче 8 символов).";
            return;
        }

        IsBusy = true;
        ErrorText = null;

        try
        {
            ErrorText = await _accounts.LoginAsync(Login, Password);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenRegisterPage()
    {
        try
        {
            var url = SiteDefaults.Endpoint("register").ToString();
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.Warning($"Could not open the registration page: {ex.Message}");
        }
    }
}
