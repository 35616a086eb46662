/*
 * Immutable launcher configuration whose computed properties build service addresses from two base
 * URLs, returning an empty string when a base is blank so callers can treat that as not
 * configured.
 */
namespace GalnoRo.Launcher.Models;

public sealed record AppConfig(
    string LauncherVersion,
    string ProjectName,
    string Mode,
    string GameExecutableName,
    string ServerApiBaseUrl,
    string BuildsBaseUrl,
    string DiscordClientId,
    string DiscordRedirectUri,
    string NewsFeedUrl)
{
    /// <summary>
    /// Trailing slashes are trimmed first, so a base of "host/" or "host" both yield
    /// "host/launcher/manifest.json" with a single separator.
    /// </summary>
    public string UpdateManifestUrl =>
        string.IsNullOrWhiteSpace(BuildsBaseUrl)
            ? string.Empty
            : BuildsBaseUrl.TrimEnd('/') + "/launcher/manifest.json";

    public string DiscordCallbackUrl =>
        string.IsNullOrWhiteSpace(ServerApiBaseUrl)
            ? string.Empty
            : ServerApiBaseUrl.TrimEnd('/') + "/auth/discord/callback";

    public string JoinTokenUrl =>
        string.IsNullOrWhiteSpace(ServerApiBaseUrl)
            ? string.Empty
            : ServerApiBaseUrl.TrimEnd('/') + "/auth/join-token";
}
