/*
 * Compares the version in a remote JSON manifest with the running assembly's version and reports
 * the outcome as a display-ready result. CheckAsync derives the manifest address from the loaded
 * configuration, downloads and parses it, and maps each handled failure kind to its own result
 * factory. Cancellation requested by the caller, and exceptions of other kinds, propagate to the
 * caller. UpdateCheckResult carries the title, detail and version label, and IsAvailable is true
 * only when produced by Available.
 */
using System.Net.Http;
using System.Text.Json;
using System.Reflection;
using System.Threading;

namespace GalnoRo.Launcher.Services;

public sealed class UpdateCheckService
{
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var config = AppConfigLoader.Load();
        var manifestUrl = config.UpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return UpdateCheckResult.NotConfigured();
        }

        try
        {
            using var response = await Client.GetAsync(manifestUrl, cancellationToken);
            // A non-success status throws HttpRequestException, which is reported as the server
            // being unreachable.
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

            // Version.TryParse rejects null, empty or non-numeric strings such as "v1.2", which
            // yield the invalid-manifest result.
            if (manifest is null || !Version.TryParse(manifest.Version, out var availableVersion))
            {
                return UpdateCheckResult.InvalidManifest();
            }

            var installedVersion = GetInstalledVersion();
            return availableVersion > installedVersion
                ? UpdateCheckResult.Available(installedVersion, availableVersion)
                : UpdateCheckResult.Current(installedVersion);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the client's five-second timeout cancels the request, since the filter
            // excludes cancellation the caller asked for.
            return UpdateCheckResult.Unavailable("Der Update-Server antwortet nicht.");
        }
        catch (HttpRequestException)
        {
            return UpdateCheckResult.Unavailable("Der Update-Server ist momentan nicht erreichbar.");
        }
        catch (JsonException)
        {
            return UpdateCheckResult.InvalidManifest();
        }
    }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so a manifest such as "1.0" then
    /// reports an update.
    /// </summary>
    private static Version GetInstalledVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    private sealed record UpdateManifest(string Version);
}

public sealed record UpdateCheckResult(
    bool IsAvailable,
    string Title,
    string Detail,
    string VersionLabel)
{
    public static UpdateCheckResult Available(Version installed, Version available) => new(
        true,
        "Update verfügbar",
        $"Version {available} ist verfügbar. Installiert ist Version {installed}.",
        $"v{available}");

    public static UpdateCheckResult Current(Version installed) => new(
        false,
        "Du nutzt die neueste Version",
        $"Version {installed} ist aktuell.",
        $"v{installed}");

    public static UpdateCheckResult NotConfigured() => new(
        false,
        "Updateprüfung nicht eingerichtet",
        "Es ist keine Update-Quelle konfiguriert.",
        "—");

    public static UpdateCheckResult Unavailable(string detail) => new(
        false,
        "Aktualität unbekannt",
        detail,
        "—");

    public static UpdateCheckResult InvalidManifest() => new(
        false,
        "Updateprüfung fehlgeschlagen",
        "Das Update-Manifest enthält keine gültige Versionsnummer.",
        "—");
}
