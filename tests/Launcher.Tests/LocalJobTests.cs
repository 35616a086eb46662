/*
 * Checks the launcher services that need no server: the offline launch and the guarded online
 * launch of a copied game executable, the local file check and the folders it skips, the bundled
 * legal documents, saving and reloading settings, and the URLs derived from the shipped
 * configuration. Some tests touch files shared with the rest of the suite, namely the settings
 * file and a legal document that is moved away and then restored. They therefore rely on the
 * assembly running its tests one at a time.
 */
using GalnoRo.Launcher.Models;
using GalnoRo.Launcher.Services;
using Xunit;

namespace GalnoRo.Launcher.Tests;

/// <summary>The jobs that need no server: play offline, file check, legal documents, settings, configuration.</summary>
public class LocalJobTests
{
    [Fact]
    public void LaunchOffline_StartsTheGameWithTheOfflineArgument()
    {
        // Each test gets its own copy in a fresh folder, so the launch-arguments.txt one copy
        // writes cannot be read by another test.
        var executable = TestFiles.CopyStandInGame();
        var settings = new LauncherSettings { GameExecutablePath = executable };
        var service = new GameLaunchService();

        Assert.True(service.CanLaunch(settings));
        Assert.Equal("-LauncherMode=Offline", TestFiles.LaunchArguments(service.LaunchOffline(settings), executable));
        // Default settings have no executable path, so launching is refused.
        Assert.False(service.CanLaunch(new LauncherSettings()));
    }

    [Theory]
    [InlineData("token with-space")]
    [InlineData("token\"quote")]
    public void LaunchOnline_RefusesAJoinTokenThatCouldSplitTheArguments(string token)
    {
        var executable = TestFiles.CopyStandInGame();
        var settings = new LauncherSettings { GameExecutablePath = executable };

        Assert.Throws<InvalidOperationException>(() =>
            new GameLaunchService().LaunchOnline(settings, JoinTokenResult.Success(token, "localhost", 7777)));
        // The throw comes before the process starts, which is why no arguments file exists
        // afterwards.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "launch-arguments.txt")));
    }

    [Fact]
    public async Task VerifyAsync_ReadsGameFilesButLeavesSavedLogsAndCrashesOut()
    {
        var root = TestFiles.NewDirectory();
        var executable = Path.Combine(root, "PELDEREN01.exe");
        File.WriteAllText(executable, "12345");
        Directory.CreateDirectory(Path.Combine(root, "Content"));
        File.WriteAllText(Path.Combine(root, "Content", "data.pak"), "abc");
        // Files under Saved, Logs and Crashes are left out of the count; here that excludes three
        // files of 11 bytes each.
        foreach (var ignored in new[] { "Saved", "Logs", "Crashes" })
        {
            Directory.CreateDirectory(Path.Combine(root, "Content", ignored));
            File.WriteAllText(Path.Combine(root, "Content", ignored, "left-out.log"), "not counted");
        }
        var progress = new Reports<VerificationProgress>();

        var result = await new LocalFileVerificationService().VerifyAsync(executable, progress, CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(2, result.FileCount);
        // 8 bytes is 5 for the executable plus 3 for data.pak, the 2 files that are counted.
        Assert.Equal(8, result.TotalBytes);
        // One report per counted file, the last one at 100 percent.
        Assert.Equal(2, progress.Count);
        Assert.Equal(100, progress[^1].Percentage);
    }

    [Fact]
    public async Task VerifyAsync_WithoutAGamePathSaysItIsNotSet()
    {
        // An empty path fails with a message instead of throwing, and a null progress is accepted.
        var result = await new LocalFileVerificationService().VerifyAsync("", null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal("Spielpfad wurde noch nicht festgelegt.", result.Message);
    }

    [Fact]
    public void LegalDocuments_ShippedOnesLoadAndAMissingOneSaysNotFound()
    {
        var service = new LegalDocumentService();
        Assert.Contains("Entwurf", service.LoadPrivacy());
        Assert.Contains("Entwurf", service.LoadTerms());

        var imprint = Path.Combine(AppContext.BaseDirectory, "Legal", "IMPRESSUM_ENTWURF.txt");
        Assert.Contains("Entwurf", service.LoadImprint());
        // The imprint is moved aside so that it is missing, and the finally block always moves it
        // back, because later tests need it.
        File.Move(imprint, imprint + ".away");
        try
        {
            Assert.Equal("Das Dokument wurde nicht gefunden. Bitte den Launcher neu installieren.", service.LoadImprint());
        }
        finally
        {
            File.Move(imprint + ".away", imprint);
        }
    }

    [Fact]
    public void Settings_SavedOnesLoadBackAndACorruptFileGivesDefaults()
    {
        LauncherSettingsStore.Save(new LauncherSettings
        {
            GameExecutablePath = "/games/PELDEREN01.exe",
            MinimizeAfterGameStart = false,
            CreateDesktopShortcut = false,
            InstalledGameVersion = "0.0.9"
        });
        var loaded = LauncherSettingsStore.Load();
        Assert.Equal("/games/PELDEREN01.exe", loaded.GameExecutablePath);
        Assert.False(loaded.MinimizeAfterGameStart);
        Assert.False(loaded.CreateDesktopShortcut);
        Assert.Equal("0.0.9", loaded.InstalledGameVersion);

        // Corrupt JSON does not throw: Load falls back to defaults, with an empty path and both
        // options on.
        File.WriteAllText(LauncherSettingsStore.SettingsPath, "{ not json");
        var defaults = LauncherSettingsStore.Load();
        Assert.Equal("", defaults.GameExecutablePath);
        Assert.True(defaults.MinimizeAfterGameStart);
        Assert.True(defaults.CreateDesktopShortcut);
    }

    [Fact]
    public void Config_ShippedFileLoadsAndTheUrlsAreDerivedFromIt()
    {
        var config = AppConfigLoader.Load();

        Assert.Equal("Falconridge Launcher", config.ProjectName);
        Assert.Equal("offline-beta-test", config.Mode);
        Assert.Equal("PELDEREN01.exe", config.GameExecutableName);
        Assert.Equal("http://localhost:5080/launcher/manifest.json", config.UpdateManifestUrl);
        Assert.Equal("http://localhost:5080/auth/discord/callback", config.DiscordCallbackUrl);
        Assert.Equal("http://localhost:5080/auth/join-token", config.JoinTokenUrl);

        // With both base URLs blanked, the derived URLs come back empty rather than as a bare
        // path.
        var unset = config with { ServerApiBaseUrl = "", BuildsBaseUrl = "" };
        Assert.Equal("", unset.UpdateManifestUrl);
        Assert.Equal("", unset.JoinTokenUrl);
    }
}
