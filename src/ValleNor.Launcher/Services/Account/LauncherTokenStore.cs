using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValleNor.Launcher.Infrastructure;

namespace ValleNor.Launcher.Services.Account;

/// <summary>A signed-in session that survives a launcher restart: the opaque token and who it belongs to.</summary>
public sealed record StoredAccount(string Token, string UserId, string Username);

/// <summary>
/// Persists the launcher session to <c>account.dat</c> in the launcher directory, encrypted
/// with DPAPI under the current user, so signing in once survives a restart.
/// A read failure is logged and the file dropped.
/// </summary>
public sealed class LauncherTokenStore
{
    private readonly string _path;
    private readonly LoggingService _logger;

    /// <summary><paramref name="path"/> overrides the default file location.</summary>
    public LauncherTokenStore(LoggingService logger, string? path = null)
    {
        _logger = logger;
        _path = path ?? Path.Combine(AppPaths.LauncherDirectory, "account.dat");
    }

    public StoredAccount? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var json = Unprotect(File.ReadAllBytes(_path));
            var account = JsonSerializer.Deserialize<StoredAccount?>(json);
            // A token that does not look like one of the site's secrets must not be sent anywhere as a
            // bearer header, so it is treated exactly like a corrupt file.
            if (account is not null && SiteAccountParser.SecretPattern().IsMatch(account.Token))
            {
                return account;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            _logger.Warning($"Saved account could not be read and was discarded: {ex.Message}");
        }

        Delete();
        return null;
    }

    /// <summary>
    /// Protects under the current Windows user. This keeps the token out of the clear on disk rather
    /// than holding off anyone already running code as that user.
    /// </summary>
    public void Save(StoredAccount account)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(account);
        File.WriteAllBytes(_path, Protect(json));
    }

    public void Delete()
    {
        try
        {
            File.Delete(_path);
        }
        catch (IOException ex)
        {
            _logger.Warning($"Could not delete saved account: {ex.Message}");
        }
    }

    // DPAPI here is user-bound. The entropy is not a secret and adds nothing against code already
    // running as that user.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValleNor.Launcher.Account.v1");

    private static byte[] Protect(byte[] bytes) =>
        ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] bytes) =>
        ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
}
