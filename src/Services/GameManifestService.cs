using System.Net.Http;
using System.Text.Json;

namespace GalnoRo.Launcher.Services;

public sealed class GameManifestService
{
    /// <summary>
    /// The short timeout keeps launcher startup from hanging when the backend is unreachable.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Loads the <c>game</c> section of the update manifest (see <c>AppConfigLoader.Load</c>).
    /// Returns <c>null</c> on purpose for any kind of unavailability (network/DNS/timeout, non-2xx,
    /// broken JSON, missing section or values) instead of throwing, so the launcher keeps starting
    /// even while the backend is unreachable.
    /// </summary>
    public async Task<GameManifest?> FetchAsync(CancellationToken cancellationToken = default)
    {
        var config = AppConfigLoader.Load();
        if (string.IsNullOrWhiteSpace(config.UpdateManifestUrl))
        {
            return null;
        }

        try
        {
            using var response = await Client.GetAsync(config.UpdateManifestUrl, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            if (!document.RootElement.TryGetProperty("game", out var gameElement)) return null;

            // A missing property and a JSON null both become "", never null. A non-string value
            // makes GetString throw, which the catch turns into null.
            static string ReadString(in JsonElement element, string name) =>
                element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

            var version = ReadString(gameElement, "version");
            var packageUrl = ReadString(gameElement, "packageUrl");
            // An empty hash is passed through unchanged, and InstallAsync then skips verification.
            var sha256 = ReadString(gameElement, "sha256");
            var executablePath = ReadString(gameElement, "executablePath");

            // Only version and packageUrl are required. An empty executablePath makes the
            // installer search for a default file name.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(packageUrl))
            {
                return null;
            }
            return new GameManifest(version, packageUrl, sha256, executablePath);
        }
        catch
        {
            return null;
        }
    }
}
