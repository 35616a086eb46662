namespace GalnoRo.Launcher.Services;

/// <summary>
/// Describes where the game client package lives, how to verify it and where the executable ends up
/// after unpacking.
/// </summary>
public sealed record GameManifest(string Version, string PackageUrl, string? Sha256, string ExecutablePath);
