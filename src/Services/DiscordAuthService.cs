/*
 * Signs the user in through Discord OAuth, exchanges the result for a server session token, and
 * then uses that token to ask the server for a join token and game server address. LoginAsync gets
 * an authorization code through the browser and a local listener, then posts it to the server's
 * callback URL. TryAutoLoginAsync instead posts a refresh token that DiscordSessionStore saved
 * earlier. Both paths keep the session token in memory and pass any new refresh token to
 * DiscordSessionStore. RequestJoinTokenAsync works only after one of them has set the session
 * token. Most failures come back as result records with German user messages.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalnoRo.Launcher.Models;

namespace GalnoRo.Launcher.Services;

/// <summary>
/// On success Message holds the username, and on failure it holds the error text.
/// </summary>
public sealed record DiscordLoginResult(bool Ok, string Message)
{
    public static DiscordLoginResult Success(string username) => new(true, username);
    public static DiscordLoginResult Failure(string message) => new(false, message);
}

/// <summary>
/// Only Success fills Token, Host and Port; Failure leaves all three null.
/// </summary>
public sealed record JoinTokenResult(bool Ok, string Message, string? Token = null, string? Host = null, int? Port = null)
{
    public static JoinTokenResult Success(string token, string host, int port) =>
        new(true, "OK", token, host, port);

    public static JoinTokenResult Failure(string message) => new(false, message);
}

public sealed class DiscordAuthService
{
    /// <summary>
    /// All instances share this client. When the 10 second timeout expires, it throws an
    /// OperationCanceledException that is not tied to the caller's token, and the catch filters
    /// below report that as "not reachable".
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly AppConfig _config;
    /// <summary>
    /// Sent as the bearer token on join requests. Only the two login paths set it, and IsLoggedIn
    /// depends on it alone.
    /// </summary>
    private string? _sessionToken;

    public DiscordAuthService(AppConfig config) => _config = config;

    public bool IsLoggedIn => _sessionToken is not null;
    public string? LoggedInUsername { get; private set; }

    /// <summary>
    /// Returns false without any network call when there is no saved refresh token or no server
    /// URL. Any exception, including caller cancellation and a reply without sessionToken, also
    /// ends in false.
    /// </summary>
    public async Task<bool> TryAutoLoginAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = DiscordSessionStore.Load();
        if (string.IsNullOrWhiteSpace(refreshToken)) return false;
        if (string.IsNullOrWhiteSpace(_config.ServerApiBaseUrl)) return false;

        try
        {
            var body = JsonSerializer.Serialize(new { refreshToken });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var refreshUrl = _config.ServerApiBaseUrl.TrimEnd('/') + "/auth/discord/refresh";
            using var response = await Client.PostAsync(refreshUrl, content, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            // A rejected refresh token is deleted so that later starts do not retry it. Network
            // errors land in the catch and keep the token.
            if (!response.IsSuccessStatusCode)
            {
                DiscordSessionStore.Clear();
                return false;
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            _sessionToken = root.GetProperty("sessionToken").GetString();
            LoggedInUsername = root.TryGetProperty("username", out var u) ? u.GetString() : null;

            // The server may hand out a new refresh token. It is saved only when it is non-blank;
            // otherwise the old one stays on disk.
            var newRefresh = root.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null;
            if (!string.IsNullOrWhiteSpace(newRefresh))
                DiscordSessionStore.Save(newRefresh);

            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<DiscordLoginResult> LoginAsync(CancellationToken cancellationToken = default)
    {
        // These configuration checks run before the browser opens, so a launcher that is not set
        // up never starts the OAuth flow.
        if (string.IsNullOrWhiteSpace(_config.DiscordClientId) || string.IsNullOrWhiteSpace(_config.DiscordRedirectUri))
            return DiscordLoginResult.Failure("Discord-Login ist noch nicht konfiguriert.");

        if (string.IsNullOrWhiteSpace(_config.ServerApiBaseUrl))
            return DiscordLoginResult.Failure("Es ist keine Server-Adresse konfiguriert.");

        string code;
        try
        {
            // Any failure of the browser step, including cancellation or a wrong state, becomes a
            // failure result that carries the exception's message.
            code = await CaptureAuthorizationCodeAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            return DiscordLoginResult.Failure($"Login abgebrochen: {ex.Message}");
        }

        try
        {
            var body = JsonSerializer.Serialize(new { code });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Client.PostAsync(_config.DiscordCallbackUrl, content, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            // The body is parsed before the status check so that an error reply's "message" can be
            // shown. A non-JSON error body falls into the JsonException branch instead.
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                var message = root.TryGetProperty("message", out var m) ? m.GetString() : "Login fehlgeschlagen.";
                return DiscordLoginResult.Failure(message ?? "Login fehlgeschlagen.");
            }

            _sessionToken = root.GetProperty("sessionToken").GetString();
            LoggedInUsername = root.TryGetProperty("username", out var u) ? u.GetString() : null;

            var refreshToken = root.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null;
            if (!string.IsNullOrWhiteSpace(refreshToken))
                DiscordSessionStore.Save(refreshToken);

            // The fallback name is used when the reply has no username or a null one.
            return DiscordLoginResult.Success(LoggedInUsername ?? "Unbekannt");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return DiscordLoginResult.Failure("Die Auth/API ist momentan nicht erreichbar.");
        }
        catch (HttpRequestException)
        {
            return DiscordLoginResult.Failure("Die Auth/API ist momentan nicht erreichbar.");
        }
        catch (JsonException)
        {
            return DiscordLoginResult.Failure("Unerwartete Antwort der Auth/API.");
        }
    }

    public async Task<JoinTokenResult> RequestJoinTokenAsync(CancellationToken cancellationToken = default)
    {
        // This precondition is met only after LoginAsync or TryAutoLoginAsync has stored a session
        // token.
        if (_sessionToken is null)
            return JoinTokenResult.Failure("Bitte zuerst mit Discord anmelden.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _config.JoinTokenUrl);
            request.Headers.Add("Authorization", $"Bearer {_sessionToken}");

            using var response = await Client.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                var message = root.TryGetProperty("message", out var m) ? m.GetString() : "Zugang verweigert.";
                return JoinTokenResult.Failure(message ?? "Zugang verweigert.");
            }

            // A successful reply must contain joinToken plus a server object with host and a
            // numeric port.
            var token = root.GetProperty("joinToken").GetString();
            var server = root.GetProperty("server");
            var host = server.GetProperty("host").GetString();
            var port = server.GetProperty("port").GetInt32();

            return JoinTokenResult.Success(token!, host!, port);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return JoinTokenResult.Failure("Die Auth/API ist momentan nicht erreichbar.");
        }
        catch (HttpRequestException)
        {
            return JoinTokenResult.Failure("Die Auth/API ist momentan nicht erreichbar.");
        }
        catch (JsonException)
        {
            return JoinTokenResult.Failure("Unerwartete Antwort der Auth/API.");
        }
    }

    /// <summary>
    /// Opens the Discord authorize page in the default browser and waits on a local listener at the
    /// redirect URI for the code, throwing InvalidOperationException on an error reply, a wrong state
    /// or an empty code.
    /// </summary>
    private async Task<string> CaptureAuthorizationCodeAsync(CancellationToken cancellationToken)
    {
        var redirectUri = _config.DiscordRedirectUri;
        // HttpListener prefixes must end in '/', so a redirect URI ending in "/callback" is
        // registered as "/callback/".
        var listenerPrefix = redirectUri.TrimEnd('/') + "/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(listenerPrefix);
        // The listener starts before the browser opens, so the redirect cannot arrive before
        // anything is listening.
        listener.Start();

        // The state sent with the authorize request must come back with the code, so a code that this
        // login did not ask for is refused.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Only the identify scope is requested. The client id and redirect URI are escaped, and
        // the hex state needs no escaping.
        var authorizeUrl =
            "https://discord.com/oauth2/authorize" +
            $"?client_id={Uri.EscapeDataString(_config.DiscordClientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            "&response_type=code" +
            "&scope=identify" +
            $"&state={state}";

        Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

        // Cancelling stops the listener, which makes the pending GetContextAsync throw; LoginAsync
        // reports that as an aborted login.
        using var cancelRegistration = cancellationToken.Register(() => listener.Stop());

        // Only the first request that reaches the prefix is read, whatever its path or query.
        var context = await listener.GetContextAsync();
        var query = context.Request.QueryString;
        var code = query["code"];
        // An error sent by Discord takes precedence, then a state mismatch. A missing code is
        // checked only after the page has been sent.
        var error = query["error"] ?? (query["state"] == state ? null : "Ungültige Anmeldeantwort.");

        // The browser tab gets a result page before any exception is thrown, so it does not keep
        // loading.
        var responseBody = error is null
            ? "<html><body style='font-family:sans-serif;background:#041426;color:#fff;text-align:center;padding-top:80px'><h2>Anmeldung erfolgreich - du kannst dieses Fenster schliessen.</h2></body></html>"
            : "<html><body style='font-family:sans-serif;background:#041426;color:#fff;text-align:center;padding-top:80px'><h2>Anmeldung abgebrochen.</h2></body></html>";

        var responseBytes = Encoding.UTF8.GetBytes(responseBody);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = responseBytes.Length;
        await context.Response.OutputStream.WriteAsync(responseBytes, cancellationToken);
        context.Response.OutputStream.Close();

        listener.Stop();

        // The provider's error text or the state message becomes the exception message that
        // LoginAsync shows.
        if (error is not null || string.IsNullOrEmpty(code))
            throw new InvalidOperationException(error ?? "Kein Code erhalten.");

        return code;
    }
}
