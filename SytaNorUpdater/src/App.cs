/*
 * Lets only one updater run at a time: startup acquires a named single-instance handle and exits
 * quietly if another holds it, otherwise it opens the main window with parsed arguments; exit
 * disposes the handle.
 */
using System.Windows;

namespace SytaNorUpdater;

public partial class App : Application
{
    private SytaNorUpdate.SingleInstance? _instance;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        _instance = SytaNorUpdate.SingleInstance.Acquire("Local\\MineTix.PellaVex.Updater");
        if (!_instance.Acquired)
        {
            // Another update is already running. Exit silently.
            Shutdown(0);
            return;
        }

        var window = new MainWindow(UpdaterArgs.Parse(e.Args));
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}
