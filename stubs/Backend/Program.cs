// Stand-in for the launcher's builds server and Auth/API, which can't be had here. It serves on
// http://localhost:5080 only what the launcher's services call: the news, the update manifest with its
// game section, the game package (packed at start from stubs/game) and the Discord login, refresh and
// join-token endpoints. Tokens are random and remembered in memory until the process ends.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

const string GameVersion = "0.1.0";
var packageStream = new MemoryStream();
ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "game"), packageStream);
var package = packageStream.ToArray();
var packageSha256 = Convert.ToHexString(SHA256.HashData(package));

var sessions = new ConcurrentDictionary<string, string>();
var refreshTokens = new ConcurrentDictionary<string, string>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/launcher/news.json", () => new
{
    status = "online",
    title = "Beta-Wochenende",
    body = "Der Server ist am Wochenende für alle Beta-Tester geöffnet."
});

app.MapGet("/launcher/manifest.json", (HttpRequest request) => new
{
    version = "1.1.0",
    game = new
    {
        version = GameVersion,
        packageUrl = $"{request.Scheme}://{request.Host}/launcher/game-{GameVersion}.zip",
        sha256 = packageSha256,
        executablePath = "Windows/PELDEREN01.exe"
    }
});

app.MapGet($"/launcher/game-{GameVersion}.zip", () => Results.File(package, "application/zip"));

app.MapPost("/auth/discord/callback", (CodeRequest body) =>
    string.IsNullOrWhiteSpace(body.Code)
        ? Results.BadRequest(new { message = "Es wurde kein Discord-Code übermittelt." })
        : Results.Ok(NewSession(body.Code)));

app.MapPost("/auth/discord/refresh", (RefreshRequest body) =>
    body.RefreshToken is not null && refreshTokens.TryRemove(body.RefreshToken, out var username)
        ? Results.Ok(NewSession(username))
        : Results.Json(new { message = "Die Anmeldung ist abgelaufen." }, statusCode: 401));

app.MapPost("/auth/join-token", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && sessions.ContainsKey(authorization["Bearer ".Length..])
        ? Results.Ok(new { joinToken = NewToken(), server = new { host = "localhost", port = 7777 } })
        : Results.Json(new { message = "Die Sitzung ist unbekannt oder abgelaufen." }, statusCode: 401);
});

app.Run("http://localhost:5080");

// The stand-in authorize page sends the user's name as the code, so it becomes the username.
object NewSession(string username)
{
    var sessionToken = NewToken();
    var refreshToken = NewToken();
    sessions[sessionToken] = username;
    refreshTokens[refreshToken] = username;
    return new { sessionToken, username, refreshToken };
}

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

record CodeRequest(string? Code);
record RefreshRequest(string? RefreshToken);
