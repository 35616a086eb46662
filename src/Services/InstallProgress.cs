/*
 * Carries one install progress update as a phase name, a percentage and detail text.
 */
namespace GalnoRo.Launcher.Services;

public sealed record InstallProgress(string Phase, double Percentage, string Detail);
