// Stand-in for the ValleNor site, used for local runs and tests of the launcher.
// It is NOT the real site: accounts, server status and news come from site-data.json,
// everything else (sessions, white-list state changes) lives in memory
// and is gone when the process stops.
//
// Start: dotnet run --project stubs/site -- --urls https://localhost:5443
// Data:  site-data.json next to the binary.

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var dataPath = Path.Combine(AppContext.BaseDirectory, "site-data.json");
var data = LoadData(dataPath);
var launcherVersion = Version.Parse(data.Launcher.Version);
var newsJson = data.News.GetRawText();

// In-memory state.
var sessions = new ConcurrentDictionary<string, Account>();      // bearer token -> account
var whitelist = new ConcurrentDictionary<string, WhitelistState>(data.Accounts.ToDictionary(a => a.Id, a => a.Whitelist));
var whitelistLock = new Lock(); // makes "check status, then submit" atomic per process
var launcherPackage = new Lazy<byte[]>(() => BuildLauncherPackage(launcherVersion, newsJson));

var builder = WebApplication.CreateBuilder(args);
// Keep Cyrillic readable in responses (plain JSON API, nothing is embedded in HTML).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();
app.Logger.LogInformation("ValleNor site stub: {Count} accounts from {Path}", data.Accounts.Count, dataPath);

// ---- Public endpoints ----

app.MapPost("api/launcher/auth/login", async (HttpRequest request) =>
{
    var body = await ReadBody<LoginRequest>(request);
    if (body is null)
    {
        return Error(400, "Некорректный запрос: ожидались поля login и password.");
    }

    var login = body.Login?.Trim() ?? "";
    var account = data.Accounts.FirstOrDefault(a =>
        string.Equals(a.Nick, login, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Email, login, StringComparison.OrdinalIgnoreCase));
    if (account is null || !PasswordMatches(account.Password, body.Password ?? ""))
    {
        return Error(400, "Неверный ник, email или пароль.");
    }

    var token = RandomNumberGenerator.GetHexString(64, lowercase: true);
    sessions[token] = account;
    return Results.Json(new { token, user = UserJson(account) });
});

app.MapGet("api/launcher/status", (HttpRequest request) => Results.Json(new
{
    server = data.Server,
    launcher = new
    {
        version = data.Launcher.Version,
        downloadUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/download/launcher-{data.Launcher.Version}.zip",
    },
}));

app.MapGet("api/news", () => Results.Text(newsJson, "application/json; charset=utf-8"));

app.MapGet("register", () => Results.Content("""
    <!doctype html>
    <html lang="ru">
    <head><meta charset="utf-8"><title>Регистрация — ValleNor</title></head>
    <body>
      <h1>Регистрация на ValleNor</h1>
      <p>Здесь проходит регистрация аккаунта ValleNor.</p>
      <p>Это заглушка сайта для локального запуска: новые аккаунты не создаются,
         используйте учётные записи из site-data.json.</p>
    </body>
    </html>
    """, "text/html; charset=utf-8"));

app.MapGet("download/{file}", (string file) =>
    file == $"launcher-{data.Launcher.Version}.zip"
        ? Results.File(launcherPackage.Value, "application/zip", file)
        : Error(404, "Файл не найден."));

// ---- Endpoints that need "Authorization: Bearer <token>" ----

var secured = app.MapGroup("api/launcher").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    if (!sessions.TryGetValue(token, out var account))
    {
        return Error(401, "Сессия истекла. Войдите снова.");
    }

    context.HttpContext.Items[nameof(Session)] = new Session(token, account);
    return await next(context);
});

secured.MapPost("auth/logout", (HttpContext context) =>
{
    sessions.TryRemove(CurrentSession(context).Token, out _);
    return Results.NoContent();
});

secured.MapGet("me", (HttpContext context) => Results.Json(new { user = UserJson(CurrentSession(context).Account) }));

secured.MapGet("profile", (HttpContext context) => Results.Json(new
{
    profile = new { characters = CurrentSession(context).Account.Characters.OrderBy(c => c.Slot) },
}));

secured.MapGet("whitelist", (HttpContext context) => Results.Json(WhitelistJson(whitelist[CurrentSession(context).Account.Id])));

secured.MapPost("whitelist", async (HttpContext context) =>
{
    var account = CurrentSession(context).Account;
    var form = await ReadBody<WhitelistApplication>(context.Request);
    if (form is null)
    {
        return Error(400, "Некорректная заявка.");
    }

    var characterName = form.CharacterName?.Trim() ?? "";
    if (characterName.Length is < 3 or > 32)
    {
        return Error(400, "Имя персонажа должно быть длиной от 3 до 32 символов.");
    }

    if (form.Age is < 14 or > 99)
    {
        return Error(400, "Возраст должен быть от 14 до 99 лет.");
    }

    if ((form.About?.Trim().Length ?? 0) < 10)
    {
        return Error(400, "Расскажите о себе подробнее: не меньше 10 символов.");
    }

    lock (whitelistLock)
    {
        var current = whitelist[account.Id];
        if (current.Status == "pending")
        {
            return Error(400, "Заявка уже на рассмотрении.");
        }

        if (current.Status == "approved")
        {
            return Error(400, "Вы уже в белом списке.");
        }

        var updated = current with { Status = "pending", Reason = null, Note = null };
        whitelist[account.Id] = updated;
        app.Logger.LogInformation("White-list application from {Nick}: {Character}", account.Nick, characterName);
        return Results.Json(WhitelistJson(updated));
    }
});

secured.MapPost("join-ticket", (HttpContext context) =>
{
    var account = CurrentSession(context).Account;
    var state = whitelist[account.Id];
    if (!IsAllowed(state))
    {
        return Results.Json(new { whitelist = state.Status, error = "Доступ на сервер только по белому списку." }, statusCode: 403);
    }

    var ticket = RandomNumberGenerator.GetHexString(64, lowercase: true);
    return Results.Json(new { ticket });
});

app.Run();

// ---- Helpers ----

SiteData LoadData(string path)
{
    var loaded = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(path), jsonOptions)
        ?? throw new InvalidDataException($"{path} is empty.");
    string[] statuses = ["none", "pending", "approved", "rejected"];
    foreach (var a in loaded.Accounts)
    {
        if (!Regex.IsMatch(a.Id, "^[A-Za-z0-9_-]{1,64}$") || a.Nick.Length is 0 or > 32 || a.Password.Length < 8
            || !statuses.Contains(a.Whitelist.Status))
        {
            throw new InvalidDataException($"{path}: account '{a.Id}' is invalid.");
        }
    }

    if (loaded.News.ValueKind != JsonValueKind.Array)
    {
        throw new InvalidDataException($"{path}: 'news' must be an array.");
    }

    return loaded;
}

async Task<T?> ReadBody<T>(HttpRequest request) where T : class
{
    try
    {
        return await JsonSerializer.DeserializeAsync<T>(request.Body, jsonOptions, request.HttpContext.RequestAborted);
    }
    catch (JsonException)
    {
        return null;
    }
}

static IResult Error(int statusCode, string message) => Results.Json(new { error = message }, statusCode: statusCode);

static Session CurrentSession(HttpContext context) => (Session)context.Items[nameof(Session)]!;

static object UserJson(Account account) => new { id = account.Id, username = account.Nick, role = account.Role };

static bool IsAllowed(WhitelistState state) => !state.Enabled || state.Status == "approved";

static object WhitelistJson(WhitelistState state) => new
{
    enabled = state.Enabled,
    allowed = IsAllowed(state),
    status = state.Status,
    reason = state.Reason,
    note = state.Note,
};

// Compares hashes so the time taken does not depend on where the passwords differ.
static bool PasswordMatches(string expected, string given) => CryptographicOperations.FixedTimeEquals(
    SHA256.HashData(Encoding.UTF8.GetBytes(expected)), SHA256.HashData(Encoding.UTF8.GetBytes(given)));

// A launcher package of the given version: the launcher assembly (as .dll and .exe) plus bundled news.
static byte[] BuildLauncherPackage(Version version, string newsJson)
{
    var assembly = BuildLauncherAssembly(version);
    using var buffer = new MemoryStream();
    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var (name, content) in new[]
        {
            ("ValleNor.Launcher.dll", assembly),
            ("ValleNor.Launcher.exe", assembly),
            ("Data/news.json", Encoding.UTF8.GetBytes(newsJson)),
        })
        {
            using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            entry.Write(content);
        }
    }

    return buffer.ToArray();
}

// A real (empty) managed assembly named ValleNor.Launcher carrying the given version.
// Metadata always holds four parts; missing ones become 0 ("1.4.0" -> 1.4.0.0, as the compiler would
// write it), otherwise an unset part (-1) would be stored as 65535.
static byte[] BuildLauncherAssembly(Version version)
{
    var full = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    var builder = new PersistedAssemblyBuilder(new AssemblyName("ValleNor.Launcher") { Version = full }, typeof(object).Assembly);
    var module = builder.DefineDynamicModule("ValleNor.Launcher.dll");
    module.DefineType("ValleNor.Launcher.PackageInfo", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed).CreateType();
    using var stream = new MemoryStream();
    builder.Save(stream);
    return stream.ToArray();
}

// ---- Data shapes (site-data.json and request bodies; JSON names are camelCase) ----

sealed record SiteData(ServerInfo Server, LauncherInfo Launcher, List<Account> Accounts, JsonElement News);

sealed record ServerInfo(string Status, int Players, int MaxPlayers, string Address);

sealed record LauncherInfo(string Version);

sealed record Account
{
    public required string Id { get; init; }
    public required string Nick { get; init; }
    public required string Email { get; init; }
    public required string Password { get; init; }
    public string Role { get; init; } = "USER";
    public WhitelistState Whitelist { get; init; } = new(false, "none", null, null);
    public List<Character> Characters { get; init; } = [];
}

sealed record WhitelistState(bool Enabled, string Status, string? Reason, string? Note);

sealed record Character(
    int Slot, string FirstName, string LastName, int Age, string Gender, int StaticId, int PlayMinutes,
    string? LastPlace, string? LastPlayedAt, string? Camp, string? Admission);

sealed record LoginRequest(string? Login, string? Password);

sealed record WhitelistApplication(string? CharacterName, int Age, string? Experience, string? About);

sealed record Session(string Token, Account Account);
