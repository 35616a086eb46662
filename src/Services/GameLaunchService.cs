/*
 * Starts the game executable stored in the settings, either with an offline switch or with a join
 * token and server address passed as command-line switches. Both routes go through Launch, which
 * checks again that the file exists before running it.
 */
using System.Diagnostics;
using System.IO;
using GalnoRo.Launcher.Models;

namespace GalnoRo.Launcher.Services;

public sealed class GameLaunchService
{
    public bool CanLaunch(LauncherSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.GameExecutablePath) && File.Exists(settings.GameExecutablePath);

    public Process LaunchOffline(LauncherSettings settings) => Launch(settings, "-LauncherMode=Offline");

    public Process LaunchOnline(LauncherSettings settings, JoinTokenResult joinToken)
    {
        if (!joinToken.Ok || joinToken.Token is null)
        {
            throw new InvalidOperationException("Kein gueltiges Join-Token vorhanden.");
        }

        // These values are placed into one space-separated argument string, so a space or quote
        // inside them could split or change the switches. A null Host passes this check and
        // becomes an empty value.
        if (!IsSafeArgumentValue(joinToken.Token) || !IsSafeArgumentValue(joinToken.Host))
        {
            throw new InvalidOperationException("Kein gueltiges Join-Token vorhanden.");
        }

        var arguments = $"-LauncherMode=Online -JoinToken={joinToken.Token} " +
            $"-ServerHost={joinToken.Host} -ServerPort={joinToken.Port}";
        return Launch(settings, arguments);
    }

    private static bool IsSafeArgumentValue(string? value) =>
        value is null || !value.Any(c => char.IsWhiteSpace(c) || c == '"');

    private static Process Launch(LauncherSettings settings, string arguments)
    {
        if (string.IsNullOrWhiteSpace(settings.GameExecutablePath) || !File.Exists(settings.GameExecutablePath))
        {
            throw new FileNotFoundException("Bitte zuerst unter Einstellungen die PELDEREN01.exe auswählen.");
        }

        var executablePath = Path.GetFullPath(settings.GameExecutablePath);
        // The working directory is the executable's own folder, so relative paths the game opens
        // resolve next to it.
        var workingDirectory = Path.GetDirectoryName(executablePath)
            ?? throw new InvalidOperationException("Das Spielverzeichnis konnte nicht bestimmt werden.");

        return Process.Start(new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
            Arguments = arguments
        }) ?? throw new InvalidOperationException("Das Spiel konnte nicht gestartet werden.");
    }
}
