/*
 * Reads appsettings.json from the application's base directory on the first call and caches the
 * resulting AppConfig for every later call. A missing file gives a config with empty strings and
 * Mode "offline-beta-test", and a missing or JSON-null property becomes an empty string.
 */
using System.IO;
using System.Text.Json;
using GalnoRo.Launcher.Models;

namespace GalnoRo.Launcher.Services;

public static class AppConfigLoader
{
    private static AppConfig? _cached;

    public static AppConfig Load()
    {
        // The cache is never reset, so changes to the file after the first load are not picked up.
        if (_cached is not null) return _cached;

        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return _cached = Empty();

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;

        // A property that is present but not a JSON string makes GetString throw, and that
        // exception leaves Load.
        string Get(string name) =>
            root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

        return _cached = new AppConfig(
            LauncherVersion: Get("launcherVersion"),
            ProjectName: Get("projectName"),
            Mode: Get("mode"),
            GameExecutableName: Get("gameExecutableName"),
            ServerApiBaseUrl: Get("serverApiBaseUrl"),
            BuildsBaseUrl: Get("buildsBaseUrl"),
            DiscordClientId: Get("discordClientId"),
            DiscordRedirectUri: Get("discordRedirectUri"),
            NewsFeedUrl: Get("newsFeedUrl"));
    }

    private static AppConfig Empty() => new(
        LauncherVersion: "", ProjectName: "", Mode: "offline-beta-test",
        GameExecutableName: "", ServerApiBaseUrl: "", BuildsBaseUrl: "",
        DiscordClientId: "", DiscordRedirectUri: "", NewsFeedUrl: "");
}
