/*
 * Checks that LoginViewModel and WhitelistPageViewModel stop bad input inside SubmitCommand. The
 * error text must be set and IsBusy must stay false. The AccountService writes tokens to a fresh
 * temp path for each test instance.
 */
using ValleNor.Launcher.Models;
using ValleNor.Launcher.Services.Account;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Tests;

/// <summary>The forms refuse bad input before anything is sent to the site.</summary>
public sealed class FormTests
{
    private readonly UserModel _user = new();
    private readonly AccountService _accounts;

    public FormTests()
    {
        _accounts = new AccountService(new SiteAccountClient(), new LauncherTokenStore(Shared.Logger, Path.GetTempFileName() + ".dat"),
            _user, new WhitelistModel(), Shared.Logger);
    }

    /// <summary>
    /// A two-character nick and a seven-character password, one short of the eight named in the
    /// message, must both give the same error.
    /// </summary>
    [Theory]
    [InlineData("Ki", "Sunrise-2026")]
    [InlineData("Kira", "Sunrise")]
    public void LoginRefusesShortNickOrPassword(string login, string password)
    {
        var form = new LoginViewModel(_accounts, Shared.Logger) { Login = login, Password = password };

        form.SubmitCommand.Execute(null);

        Assert.Equal("Введите ник или email и пароль (не короче 8 символов).", form.ErrorText);
        Assert.False(form.IsBusy);
        // A refused form must leave UserModel signed out.
        Assert.False(_user.IsSignedIn);
    }

    [Fact]
    public void WhitelistFormRefusesAnAgeThatIsNotANumber()
    {
        var form = new WhitelistPageViewModel(_accounts, new WhitelistModel(), _ => { })
        {
            CharacterName = "Deacon",
            AgeText = "двадцать",
        };

        form.SubmitCommand.Execute(null);

        // A word in place of digits in AgeText is refused with its own message.
        Assert.Equal("Укажите возраст числом.", form.Error);
        Assert.False(form.IsBusy);
    }
}
