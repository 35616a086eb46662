/*
 * Fetches launcher news as JSON from the builds base address and maps every failure to a fixed
 * offline result, so callers always get a displayable title and body.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace GalnoRo.Launcher.Services;

public sealed class NewsService
{
    /// <summary>
    /// Shared by all instances; the five-second timeout bounds how long a slow server delays the
    /// fallback.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public async Task<NewsResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        // Configuration is obtained through AppConfigLoader.Load on each fetch rather than held by
        // the service.
        var config = AppConfigLoader.Load();
        if (string.IsNullOrWhiteSpace(config.BuildsBaseUrl))
        {
            return NewsResult.Offline();
        }

        var url = config.BuildsBaseUrl.TrimEnd('/') + "/launcher/news.json";
        try
        {
            using var response = await Client.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return NewsResult.Offline();
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<NewsPayload>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);

            // A missing Title or Body falls back to a default title or an empty body while the
            // result is still marked online.
            return payload is null
                ? NewsResult.Offline()
                : new NewsResult(true, payload.Title ?? "Keine Neuigkeiten", payload.Body ?? "");
        }
        catch
        {
            // The bare catch also absorbs caller cancellation, timeouts and malformed JSON,
            // turning them into the offline result instead of throwing.
            return NewsResult.Offline();
        }
    }

    private sealed record NewsPayload(string Status, string Title, string Body);
}

public sealed record NewsResult(bool IsOnline, string Title, string Body)
{
    public static NewsResult Offline() => new(
        false,
        "Ironvale RP wird aufgebaut",
        "Neuigkeiten werden automatisch geladen, sobald der Server und das Backend online sind.");
}
