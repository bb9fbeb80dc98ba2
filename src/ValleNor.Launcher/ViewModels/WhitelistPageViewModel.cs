/*
 * Holds the fields of a whitelist application form and sends them through AccountService.
 * SubmitAsync parses the age and trims the text fields. While it waits, IsBusy blocks the submit
 * command and changes the button text. RefreshAsync reloads the whitelist state and shows an error
 * only when the service is unreachable.
 */
using System.Globalization;
using System.Windows.Input;
using ValleNor.Launcher.Helpers;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Account;

namespace ValleNor.Launcher.ViewModels;

public sealed class WhitelistPageViewModel : BaseViewModel
{
    private readonly AccountService _accounts;
    private readonly Action<string> _notify;
    private bool _isBusy;
    private string _characterName = "";
    private string _ageText = "";
    private string _experience = "";
    private string _about = "";
    private string _error = "";

    public WhitelistPageViewModel(AccountService accounts, WhitelistModel whitelist, Action<string> notify)
    {
        _accounts = accounts;
        _notify = notify;
        Whitelist = whitelist;
        // Submitting is allowed only while _isBusy is false, so a second submit is refused while
        // one is running.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, canExecute: () => !_isBusy);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public WhitelistModel Whitelist { get; }
    public ICommand SubmitCommand { get; }
    public ICommand RefreshCommand { get; }

    public string CharacterName
    {
        get => _characterName;
        set => SetProperty(ref _characterName, value);
    }

    public string AgeText
    {
        get => _ageText;
        set => SetProperty(ref _ageText, value);
    }

    public string Experience
    {
        get => _experience;
        set => SetProperty(ref _experience, value);
    }

    public string About
    {
        get => _about;
        set => SetProperty(ref _about, value);
    }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SubmitText is computed from IsBusy, so its change is raised only when SetProperty
            // reports that the flag changed.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(SubmitText));
            }
        }
    }

    public string SubmitText => IsBusy ? "ОТПРАВКА…" : "ОТПРАВИТЬ ЗАЯВКУ";

    public async Task RefreshAsync()
    {
        var result = await _accounts.RefreshWhitelistAsync();
        // Any status other than Unreachable clears the error, and a null message becomes an empty
        // string.
        Error = result.Status == AccountCallStatus.Unreachable ? result.Message ?? "" : "";
    }

    private async Task SubmitAsync()
    {
        Error = "";
        // NumberStyles.None accepts digits only, so "18" parses while "+18", "-1" or "18.5" fail;
        // outer spaces are trimmed first.
        if (!int.TryParse(AgeText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var age))
        {
            Error = "Укажите возраст числом.";
            return;
        }

        IsBusy = true;
        try
        {
            var problem = await _accounts.SubmitWhitelistAsync(
                new WhitelistApplication(CharacterName.Trim(), age, Experience.Trim(), About.Trim()));
            // A non-null string from the service is shown as the error; null means the application
            // was accepted.
            if (problem is not null)
            {
                Error = problem;
                return;
            }

            _notify("Заявка отправлена");
        }
        finally
        {
            // Also runs after the early return or an exception, so submitting becomes possible
            // again.
            IsBusy = false;
        }
    }
}
