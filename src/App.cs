using System.Windows;

namespace GalnoRo.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Exceptions thrown on the UI thread show a German error box, and setting Handled keeps
        // the launcher running instead of letting WPF terminate the process.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"Der Launcher hat einen unerwarteten Fehler festgestellt.\n\n{args.Exception.Message}",
                "Falconridge Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // Settings are loaded before the window exists because MainWindow receives them through
        // its constructor.
        var settings = GalnoRo.Launcher.Services.LauncherSettingsStore.Load();
        var w = new MainWindow(settings);
        MainWindow = w;
        w.Show();
    }
}
