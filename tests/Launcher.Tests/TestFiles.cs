using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoRo.Launcher.Tests;

/// <summary>Collects progress reports synchronously, in the order they were made.</summary>
public sealed class Reports<T> : List<T>, IProgress<T>
{
    public void Report(T value) => Add(value);
}

public static class TestFiles
{
    public static string NewDirectory()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "launcher-tests",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A copy of the stand-in game from stubs/game; returns its executable's path.</summary>
    public static string CopyStandInGame()
    {
        var executable = Path.Combine(NewDirectory(), "PELDEREN01.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "game", "Windows", "PELDEREN01.exe"), executable);
        return executable;
    }

    /// <summary>Waits for the stand-in game and returns the arguments it wrote beside itself.</summary>
    public static string LaunchArguments(Process game, string executable)
    {
        using (game) game.WaitForExit();
        return File.ReadAllText(Path.Combine(Path.GetDirectoryName(executable)!, "launch-arguments.txt")).Trim();
    }
}
