/*
 * Runs the launcher services end to end against the backend at the configured base URL. They cover
 * news, the update check, manifest download and install, Discord login followed by a join token,
 * and the failure paths for an Auth/API that never answers, a missing login and an empty session
 * store. The tests share real on-disk state: the games folder under local application data, the
 * saved settings and the session store. They therefore rely on test parallelization being disabled
 * for the assembly, and on the values the backend serves, such as version 1.1.0 and port 7777.
 */
using System.Net;
using System.Net.Sockets;
using GalnoRo.Launcher.Models;
using GalnoRo.Launcher.Services;
using Xunit;

namespace GalnoRo.Launcher.Tests;

/// <summary>
/// The jobs that talk to the backend, run against the stand-in backend of stubs/ that tests/run.sh
/// starts, with the stand-in browser stubs/xdg-open first on PATH.
/// </summary>
public class BackendJobTests
{
    /// <summary>
    /// Must match the folder GameInstallService installs into, because the install tests look here
    /// for versioned subfolders and download files.
    /// </summary>
    private static string GamesRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoRo", "Game");

    [Fact]
    public async Task News_ComesFromTheBackend()
    {
        var news = await new NewsService().FetchAsync();

        Assert.True(news.IsOnline);
        Assert.Equal("Beta-Wochenende", news.Title);
    }

    [Fact]
    public async Task UpdateCheck_ReportsTheManifestsNewerVersion()
    {
        var update = await new UpdateCheckService().CheckAsync();

        Assert.True(update.IsAvailable);
        // The manifest's top-level version 1.1.0 comes back prefixed with a v.
        Assert.Equal("v1.1.0", update.VersionLabel);
    }

    [Fact]
    public async Task Install_DownloadsChecksUnpacksSavesAndDropsOlderVersions()
    {
        var manifest = await new GameManifestService().FetchAsync();
        Assert.NotNull(manifest);
        var installer = new GameInstallService();
        var settings = new LauncherSettings();
        Assert.True(installer.NeedsInstall(settings, manifest));
        // An older version folder created beforehand, which the install is expected to delete.
        var olderVersion = Directory.CreateDirectory(Path.Combine(GamesRoot, "0.0.1")).FullName;
        var progress = new Reports<InstallProgress>();

        var executable = await installer.InstallAsync(manifest, settings, progress);

        Assert.Equal(Path.Combine(GamesRoot, manifest.Version, "Windows", "PELDEREN01.exe"), executable);
        Assert.True(File.Exists(executable));
        var saved = LauncherSettingsStore.Load();
        Assert.Equal(executable, saved.GameExecutablePath);
        Assert.Equal(manifest.Version, saved.InstalledGameVersion);
        // The same settings object now counts as installed, so InstallAsync updates it in place as
        // well as saving it.
        Assert.False(installer.NeedsInstall(settings, manifest));
        Assert.False(Directory.Exists(olderVersion));
        // Distinct keeps the order in which values first appear, so this also checks that the
        // phases arrive as download, verify, extract, done.
        Assert.Equal(new[] { "download", "verify", "extract", "done" }, progress.Select(p => p.Phase).Distinct());
    }

    [Fact]
    public async Task Install_WithAWrongChecksumThrowsAndLeavesNoDownloadBehind()
    {
        // Only the expected checksum is replaced, so the real download succeeds and must then fail
        // the verify step.
        var manifest = (await new GameManifestService().FetchAsync())! with { Sha256 = new string('0', 64) };

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new GameInstallService().InstallAsync(manifest, new LauncherSettings(), new Reports<InstallProgress>()));
        // The temporary package, named download-<version>.zip in the games folder, must be deleted
        // when verification fails.
        Assert.False(File.Exists(Path.Combine(GamesRoot, $"download-{manifest.Version}.zip")));
    }

    [Fact]
    public async Task DiscordLogin_ThenJoinToken_StartsTheInstalledGameOnline()
    {
        var auth = new DiscordAuthService(AppConfigLoader.Load());
        var login = await auth.LoginAsync();
        Assert.True(login.Ok, login.Message);
        // LoginAsync returns the username in Message; the backend makes the received code the
        // username, so this name comes from the browser helper found first on PATH.
        Assert.Equal("Testspieler", login.Message);
        Assert.True(auth.IsLoggedIn);

        var joinToken = await auth.RequestJoinTokenAsync();
        Assert.True(joinToken.Ok, joinToken.Message);
        Assert.Equal("localhost", joinToken.Host);
        Assert.Equal(7777, joinToken.Port);

        var settings = new LauncherSettings();
        var executable = await new GameInstallService().InstallAsync(
            (await new GameManifestService().FetchAsync())!, settings, new Reports<InstallProgress>());
        // The game writes the arguments it received to launch-arguments.txt, so the online command
        // line is compared exactly, with the token, host and port from the join-token answer.
        Assert.Equal(
            $"-LauncherMode=Online -JoinToken={joinToken.Token} -ServerHost=localhost -ServerPort=7777",
            TestFiles.LaunchArguments(new GameLaunchService().LaunchOnline(settings, joinToken), executable));
    }

    [Fact]
    public async Task DiscordLogin_WhenTheAuthApiDoesNotAnswerInTimeReportsItUnreachable()
    {
        // Port 0 lets the OS pick a free port; connections are queued but never read, so the login
        // runs into its timeout rather than a refused connection.
        var silentApi = new TcpListener(IPAddress.Loopback, 0);
        silentApi.Start();
        var port = ((IPEndPoint)silentApi.LocalEndpoint).Port;
        var auth = new DiscordAuthService(AppConfigLoader.Load() with { ServerApiBaseUrl = $"http://localhost:{port}" });

        var login = await auth.LoginAsync();

        // Stopped only after the login has returned, so the port stays open for the whole wait.
        silentApi.Stop();
        Assert.False(login.Ok);
        Assert.Equal("Die Auth/API ist momentan nicht erreichbar.", login.Message);
    }

    [Fact]
    public async Task JoinToken_BeforeAnyLoginAsksToLogInFirst()
    {
        var joinToken = await new DiscordAuthService(AppConfigLoader.Load()).RequestJoinTokenAsync();

        Assert.False(joinToken.Ok);
        Assert.Equal("Bitte zuerst mit Discord anmelden.", joinToken.Message);
    }

    [Fact]
    public async Task AutoLogin_WithoutAStoredTokenStaysLoggedOut()
    {
        // Removes any stored session from earlier tests or runs, so auto-login has nothing to
        // refresh.
        DiscordSessionStore.Clear();
        var auth = new DiscordAuthService(AppConfigLoader.Load());

        Assert.False(await auth.TryAutoLoginAsync());
        Assert.False(auth.IsLoggedIn);
    }
}
