/*
 * Holds mutable launcher preferences with defaults: the game path and installed version start
 * empty, and both boolean options start enabled.
 */
namespace GalnoRo.Launcher.Models;

public sealed class LauncherSettings
{
    public string GameExecutablePath { get; set; } = string.Empty;
    public bool MinimizeAfterGameStart { get; set; } = true;
    public bool CreateDesktopShortcut { get; set; } = true;
    public string SelectedServer { get; set; } = "Ironvale Official RP";
    public string InstalledGameVersion { get; set; } = string.Empty;
}
