using System.Windows;
using PelroTro.Transport.Updates;

namespace PelroTro.MasterApp;

/// <summary>An update restarts the app hidden when its main window is not on screen (hidden or minimized).</summary>
public sealed class WpfUpdateRestartContext : IUpdateRestartContext
{
    public bool ShouldRestartHidden
    {
        get
        {
            var application = Application.Current;
            if (application is null || application.Dispatcher.HasShutdownStarted)
            {
                // With no application on screen, the update restarts hidden.
                return true;
            }

            // MainWindow must be read on the UI thread. Off that thread, Invoke blocks the caller
            // until the dispatcher runs the check.
            return application.Dispatcher.CheckAccess()
                ? IsMainWindowHidden(application)
                : application.Dispatcher.Invoke(() => IsMainWindowHidden(application));
        }
    }

    private static bool IsMainWindowHidden(Application application)
    {
        var window = application.MainWindow;
        return window is null || !window.IsVisible || window.WindowState == WindowState.Minimized;
    }
}
