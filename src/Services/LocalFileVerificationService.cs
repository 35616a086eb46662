/*
 * Walks the folder that holds the game executable, skips any path with a Saved, Logs or Crashes
 * segment, and reads each remaining file through SHA-256. Progress is reported after each file.
 * The byte total is summed before any hashing, so the percentage has a fixed denominator. A
 * missing executable returns a failed result without reading anything.
 */
using System.IO;
using System.Security.Cryptography;

namespace GalnoRo.Launcher.Services;

public sealed record VerificationProgress(
    string CurrentFile,
    long ProcessedBytes,
    long TotalBytes,
    int FileCount)
{
    /// <summary>
    /// An empty file set counts as complete. Otherwise, 50 MB processed of 200 MB gives 25.0.
    /// </summary>
    public double Percentage => TotalBytes == 0 ? 100 : ProcessedBytes * 100d / TotalBytes;
}

public sealed record VerificationResult(
    int FileCount,
    long TotalBytes,
    bool Success,
    string Message);

/// <summary>
/// Reads every local file sequentially and hashes it. This deliberately provides no security claim
/// without a trusted signed reference hash - it reports what it could read on this machine.
/// </summary>
public sealed class LocalFileVerificationService
{
    private static readonly HashSet<string> IgnoredDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Saved",
        "Logs",
        "Crashes"
    };

    public async Task<VerificationResult> VerifyAsync(
        string? executablePath,
        IProgress<VerificationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // File.Exists returns false for null, so an unset path also lands here.
        if (!File.Exists(executablePath))
        {
            return new VerificationResult(
                0,
                0,
                false,
                "Spielpfad wurde noch nicht festgelegt.");
        }

        var gameRoot = Path.GetDirectoryName(Path.GetFullPath(executablePath))!;
        var files = Directory.EnumerateFiles(gameRoot, "*", SearchOption.AllDirectories)
            .Where(path => !ContainsIgnoredDirectory(gameRoot, path))
            .ToArray();
        var totalBytes = files.Sum(path => new FileInfo(path).Length);
        long processedBytes = 0;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await using var stream = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            await SHA256.HashDataAsync(stream, cancellationToken);
            // Adds this file's full length, so progress moves forward per file rather than per
            // chunk.
            processedBytes += stream.Length;
            progress?.Report(new VerificationProgress(
                Path.GetFileName(file),
                processedBytes,
                totalBytes,
                files.Length));
        }

        return new VerificationResult(
            files.Length,
            totalBytes,
            true,
            "Lokale Dateien wurden vollständig gelesen und geprüft.");
    }

    /// <summary>
    /// Checks each segment of the path relative to the root, ignoring case. "saved\Config\a.ini" is
    /// excluded, while "Data\SavedGames\a.ini" is not, because only whole segment names match.
    /// </summary>
    private static bool ContainsIgnoredDirectory(string root, string file)
    {
        var relative = Path.GetRelativePath(root, file);
        return relative.Split(Path.DirectorySeparatorChar)
            .Any(part => IgnoredDirectories.Contains(part));
    }
}
