/*
 * Drives the launcher's single window. The constructor shows the saved settings and configuration
 * in the header and checkboxes. OnLoaded then fills in the news, the update status, an automatic
 * login and the game manifest, in that order. Each button handler runs one job through a service
 * and writes its outcome into DetailText or the status texts. The cached manifest in _manifest is
 * shared by the load, install and status paths, so ShowGameStatus has to run after any change to
 * it or to the installed executable. The executable choice and the two checkboxes are saved
 * through LauncherSettingsStore as soon as they change.
 */
using System.IO;
using System.Windows;
using GalnoRo.Launcher.Models;
using GalnoRo.Launcher.Services;
using Microsoft.Win32;

namespace GalnoRo.Launcher;

/// <summary>
/// The launcher's only window: creates the services and joins news, update check, Discord login,
/// install, play, file check, settings and the legal documents.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Compared with _config.Mode by exact string equality in OnPlayClick; any other mode value
    /// takes the online path, which needs a join token.
    /// </summary>
    private const string OfflineMode = "offline-beta-test";

    private readonly LauncherSettings _settings;
    /// <summary>
    /// As a field initializer it runs before the constructor body, so the configuration is ready
    /// when _auth is built from it.
    /// </summary>
    private readonly AppConfig _config = AppConfigLoader.Load();
    private readonly DiscordAuthService _auth;
    private readonly NewsService _news = new();
    private readonly UpdateCheckService _updateCheck = new();
    private readonly GameManifestService _manifestService = new();
    private readonly GameInstallService _installer = new();
    private readonly GameLaunchService _gameLauncher = new();
    private readonly LocalFileVerificationService _verifier = new();
    private readonly LegalDocumentService _legal = new();
    /// <summary>
    /// Stays null until a fetch succeeds. ShowGameStatus reports null as an unreachable build
    /// server, and OnInstallClick fetches again when it is null.
    /// </summary>
    private GameManifest? _manifest;

    public MainWindow(LauncherSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _auth = new DiscordAuthService(_config);

        Title = _config.ProjectName;
        HeaderText.Text = $"{_config.ProjectName} {_config.LauncherVersion} · Modus: {_config.Mode} · Server: {_settings.SelectedServer}";
        MinimizeCheckBox.IsChecked = _settings.MinimizeAfterGameStart;
        ShortcutCheckBox.IsChecked = _settings.CreateDesktopShortcut;
        // Shows the saved path, or the not-set text when the path is blank, before anything has
        // been downloaded.
        ShowExecutable();

        // Runs on every start while the option is on; CreateDesktopShortcut skips an existing
        // file, so repeated starts write the shortcut only once.
        if (_settings.CreateDesktopShortcut) CreateDesktopShortcut();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The four loads run one after another, each awaited, so a slow news request delays
        // everything below it; awaiting on the UI thread lets each continuation write to the
        // controls directly.
        var news = await _news.FetchAsync();
        NewsTitleText.Text = news.Title;
        NewsBodyText.Text = news.Body;

        var update = await _updateCheck.CheckAsync();
        UpdateTitleText.Text = $"{update.Title} ({update.VersionLabel})";
        UpdateDetailText.Text = update.Detail;

        // A failed auto-login leaves AccountText unchanged.
        if (await _auth.TryAutoLoginAsync())
            AccountText.Text = $"Angemeldet als {_auth.LoggedInUsername}";

        // ShowGameStatus reads _manifest, so it must be assigned first; a null result here becomes
        // the unreachable-server status.
        _manifest = await _manifestService.FetchAsync();
        ShowGameStatus();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        // Disabled while the login runs so a second click cannot start another one; on success the
        // result's Message carries the username.
        LoginButton.IsEnabled = false;
        var result = await _auth.LoginAsync();
        AccountText.Text = result.Ok ? $"Angemeldet als {result.Message}" : result.Message;
        LoginButton.IsEnabled = true;
    }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        // Reuses the manifest from OnLoaded and fetches only when that load failed, so a manifest
        // cached at start stays in use for the whole session.
        _manifest ??= await _manifestService.FetchAsync();
        if (_manifest is null)
        {
            DetailText.Text = "Der Build-Server ist momentan nicht erreichbar.";
            return;
        }

        InstallButton.IsEnabled = false;
        // A Progress<T> created here captures the UI synchronization context, so its callback runs
        // on the UI thread even when InstallAsync reports from elsewhere.
        var progress = new Progress<InstallProgress>(p =>
        {
            TaskProgressBar.Value = p.Percentage;
            DetailText.Text = p.Detail;
        });
        try
        {
            await _installer.InstallAsync(_manifest, _settings, progress);
            // InstallAsync writes the new executable path into _settings, so showing it again
            // reflects the installed copy.
            ShowExecutable();
        }
        catch (Exception ex)
        {
            // Any failure, for example the InvalidOperationException the tests expect on a
            // checksum mismatch, is shown as its message; the button is re-enabled and the status
            // refreshed in both cases.
            DetailText.Text = ex.Message;
        }
        InstallButton.IsEnabled = true;
        ShowGameStatus();
    }

    private async void OnPlayClick(object sender, RoutedEventArgs e)
    {
        // Checks only the local executable setting, so an unset path stops here before any token
        // is requested.
        if (!_gameLauncher.CanLaunch(_settings))
        {
            DetailText.Text = "Bitte zuerst das Spiel installieren oder unter Einstellungen die Spieldatei auswählen.";
            return;
        }

        try
        {
            if (_config.Mode == OfflineMode)
            {
                _gameLauncher.LaunchOffline(_settings);
            }
            else
            {
                // Asks the Auth/API for a join token under the current session; a failure, such as
                // not being logged in yet, is shown and no game starts.
                var joinToken = await _auth.RequestJoinTokenAsync();
                if (!joinToken.Ok)
                {
                    DetailText.Text = joinToken.Message;
                    return;
                }
                // LaunchOnline throws InvalidOperationException for a token containing a space or
                // a quote; the catch below shows that message.
                _gameLauncher.LaunchOnline(_settings, joinToken);
            }
        }
        catch (Exception ex)
        {
            DetailText.Text = ex.Message;
            return;
        }

        // Reached only after a launch that did not fail, because every error path returns first.
        if (_settings.MinimizeAfterGameStart) WindowState = WindowState.Minimized;
    }

    private async void OnVerifyClick(object sender, RoutedEventArgs e)
    {
        VerifyButton.IsEnabled = false;
        var progress = new Progress<VerificationProgress>(p =>
        {
            TaskProgressBar.Value = p.Percentage;
            DetailText.Text = p.CurrentFile;
        });
        // With CancellationToken.None a check runs to the end once started; a blank path comes
        // back as a failed result with a not-set message instead of throwing.
        var result = await _verifier.VerifyAsync(_settings.GameExecutablePath, progress, CancellationToken.None);
        DetailText.Text = result.Message;
        VerifyButton.IsEnabled = true;
    }

    private void OnChooseExecutableClick(object sender, RoutedEventArgs e)
    {
        // The filter's description and pattern are both the configured executable name, so the
        // dialog lists only files with exactly that name.
        var dialog = new OpenFileDialog
        {
            Filter = $"{_config.GameExecutableName}|{_config.GameExecutableName}"
        };
        // ShowDialog returns bool?; both false and null mean cancelled and leave the settings
        // untouched.
        if (dialog.ShowDialog(this) != true) return;

        _settings.GameExecutablePath = dialog.FileName;
        LauncherSettingsStore.Save(_settings);
        ShowExecutable();
        ShowGameStatus();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Both boxes are read on every change, so one handler serves both; IsChecked is bool?, and
        // an indeterminate state counts as off.
        _settings.MinimizeAfterGameStart = MinimizeCheckBox.IsChecked == true;
        _settings.CreateDesktopShortcut = ShortcutCheckBox.IsChecked == true;
        LauncherSettingsStore.Save(_settings);
    }

    /// <summary>
    /// LegalDocumentService returns a not-found message instead of throwing when a file is missing,
    /// so these handlers show whatever text comes back.
    /// </summary>
    private void OnImprintClick(object sender, RoutedEventArgs e) => MessageBox.Show(_legal.LoadImprint(), "Impressum");
    private void OnPrivacyClick(object sender, RoutedEventArgs e) => MessageBox.Show(_legal.LoadPrivacy(), "Datenschutz");
    private void OnTermsClick(object sender, RoutedEventArgs e) => MessageBox.Show(_legal.LoadTerms(), "Nutzungsbedingungen");

    private void ShowExecutable() =>
        ExecutableText.Text = string.IsNullOrWhiteSpace(_settings.GameExecutablePath)
            ? "Spieldatei: noch nicht festgelegt"
            : $"Spieldatei: {_settings.GameExecutablePath}";

    /// <summary>
    /// No manifest means the version is unknown; otherwise NeedsInstall decides, and it is true for
    /// fresh settings and false right after InstallAsync has run with the same settings object.
    /// </summary>
    private void ShowGameStatus() =>
        GameStatusText.Text = _manifest is null
            ? "Spielversion unbekannt: Der Build-Server ist momentan nicht erreichbar."
            : _installer.NeedsInstall(_settings, _manifest)
                ? $"Version {_manifest.Version} muss installiert oder aktualisiert werden."
                : $"Version {_manifest.Version} ist installiert.";

    /// <summary>
    /// A plain Internet shortcut to the launcher's executable, written only when none is there.
    /// </summary>
    private void CreateDesktopShortcut()
    {
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{_config.ProjectName}.url");
        // ProcessPath is null when the executable's path cannot be determined; then no shortcut is
        // written.
        if (File.Exists(shortcutPath) || Environment.ProcessPath is null) return;

        File.WriteAllText(shortcutPath,
            $"[InternetShortcut]\r\nURL=file:///{Environment.ProcessPath.Replace('\\', '/')}\r\n");
    }
}
