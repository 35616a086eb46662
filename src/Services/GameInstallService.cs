/*
 * Installs the game client for one manifest version. InstallAsync downloads the package to a zip
 * in the per-user game root and checks its SHA-256 when the manifest supplies one. It then unpacks
 * the package into a folder named after the version, finds the executable, and saves the path and
 * version in the settings. Finally it deletes the other version folders. Progress goes to the
 * caller's IProgress in stages named "download", "verify", "extract" and "done". NeedsInstall
 * reads the same two settings values that InstallAsync writes.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using GalnoRo.Launcher.Models;

namespace GalnoRo.Launcher.Services;

/// <summary>
/// Downloads, verifies and unpacks the game client package. Files are only ever written to the
/// launcher's own per-user game folder (<c>%LOCALAPPDATA%\GalnoRo\Game</c>) - never into the
/// directory the launcher itself runs from.
/// </summary>
public sealed class GameInstallService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromHours(2) };
    private static string GamesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRo", "Game");

    /// <summary>
    /// True when no executable path is stored, when the stored file no longer exists, or when the
    /// installed version string differs from the manifest's in any way. Because this is plain
    /// string equality, an older and a newer version both trigger it.
    /// </summary>
    public bool NeedsInstall(LauncherSettings settings, GameManifest manifest) =>
        string.IsNullOrWhiteSpace(settings.GameExecutablePath)
        || !File.Exists(settings.GameExecutablePath)
        || settings.InstalledGameVersion != manifest.Version;

    public async Task<string> InstallAsync(GameManifest manifest, LauncherSettings settings, IProgress<InstallProgress> progress, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(GamesRoot);

        var versionDir = Path.Combine(GamesRoot, manifest.Version);
        var zipPath = Path.Combine(GamesRoot, $"download-{manifest.Version}.zip");

        progress.Report(new InstallProgress("download", 0, "Download wird gestartet ..."));
        await DownloadAsync(manifest.PackageUrl, zipPath, progress, cancellationToken);

        // An empty hash skips verification. Otherwise the hex digest, which Convert.ToHexString
        // returns in upper case, is compared without regard to case, so a lower-case manifest
        // value still matches. On a mismatch the zip is deleted, so the next attempt downloads it
        // again.
        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            progress.Report(new InstallProgress("verify", 0, "Prüfsumme wird kontrolliert ..."));
            var actual = await ComputeSha256Async(zipPath, cancellationToken);
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipPath);
                throw new InvalidOperationException("Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht überein). Bitte erneut versuchen.");
            }
        }

        progress.Report(new InstallProgress("extract", 0, "Dateien werden entpackt ..."));
        // Clearing any earlier folder for this version first stops files from a previous
        // extraction of the same version from mixing with the new ones.
        if (Directory.Exists(versionDir))
        {
            Directory.Delete(versionDir, recursive: true);
        }

        Directory.CreateDirectory(versionDir);
        await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, versionDir, overwriteFiles: true), cancellationToken);
        File.Delete(zipPath);

        // If the executable is not at the expected path, look for it by file name anywhere in the
        // unpacked build, skipping server binaries.
        var relative = manifest.ExecutablePath.Replace('/', Path.DirectorySeparatorChar);
        var resolved = Path.Combine(versionDir, relative);
        // Example: "Game/Bin/Client.exe" becomes "Game\Bin\Client.exe". If that file is missing,
        // every "Client.exe" under versionDir is collected and paths containing "WindowsServer"
        // are dropped. The first remaining result is used.
        if (!File.Exists(resolved))
        {
            var fileName = Path.GetFileName(relative);
            // A manifest path with no file name part falls back to this default name.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "PELDEREN01.exe";

            var candidates = Directory.GetFiles(versionDir, fileName, SearchOption.AllDirectories)
                .Where(p => !p.Contains("WindowsServer", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Nach dem Entpacken wurde die Spieldatei nicht gefunden: {relative} " +
                    $"(auch keine {fileName} sonst im Build-Ordner gefunden).");
            }
            resolved = candidates[0];
        }

        // The settings are only written once an executable has been found, so an exception earlier
        // in the method leaves the stored path and version unchanged.
        settings.GameExecutablePath = resolved;
        settings.InstalledGameVersion = manifest.Version;
        LauncherSettingsStore.Save(settings);

        // Every other folder under the game root is deleted. A folder that cannot be removed is
        // skipped without failing the install.
        foreach (var old in Directory.GetDirectories(GamesRoot))
        {
            if (Path.GetFileName(old) == manifest.Version) continue;
            try { Directory.Delete(old, recursive: true); } catch { /* older version, can be cleaned up later */ }
        }

        progress.Report(new InstallProgress("done", 100, "Installation abgeschlossen."));
        return resolved;
    }

    private static async Task DownloadAsync(string url, string destinationPath, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header this is -1, and the loop only copies data, so the caller
        // sees no download percentage beyond the initial 0.
        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        await using var httpStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[256 * 1024];
        long totalRead = 0;
        int bytesRead;
        var lastReportedPercentage = -1;

        while ((bytesRead = await httpStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalRead += bytesRead;
            if (totalBytes <= 0) continue;

            // Integer percentage: 50 MB read of 200 MB gives 25. A report goes out only when this
            // value changes, so at most 101 reports are sent, however many 256 KB chunks arrive.
            var percentage = (int)(totalRead * 100 / totalBytes);
            if (percentage == lastReportedPercentage) continue;
            lastReportedPercentage = percentage;

            var readMb = totalRead / 1024d / 1024d;
            var totalMb = totalBytes / 1024d / 1024d;
            progress.Report(new InstallProgress("download", percentage, $"{readMb:0.#} MB / {totalMb:0.#} MB"));
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hashBytes);
    }
}
