using System.IO;
using System.Text.Json;
using GalnoRo.Launcher.Models;

namespace GalnoRo.Launcher.Services;

public static class LauncherSettingsStore
{
    /// <summary>
    /// Case-insensitive names let a hand-edited file with different casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// This is kept apart from the Game folder, so the cleanup of old game versions never reaches
    /// the settings.
    /// </summary>
    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalnoRo",
        "Launcher");

    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new LauncherSettings();
            }

            var json = File.ReadAllText(SettingsPath);
            // A file holding the JSON literal null deserializes to null and falls back to
            // defaults.
            return JsonSerializer.Deserialize<LauncherSettings>(json, JsonOptions) ?? new LauncherSettings();
        }
        catch
        {
            // Corrupt or incompatible settings must not prevent the launcher from starting.
            return new LauncherSettings();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);

        // Atomic write-then-rename so a crash mid-write can never leave a half-written settings.json
        // that would then fail to parse on the next start and silently reset everything.
        var temporaryPath = SettingsPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
        // Because the temp name is fixed, a .tmp file left behind by a crash is simply overwritten
        // by the next save.
        File.Move(temporaryPath, SettingsPath, overwrite: true);
    }
}
