using System.Windows;
using PelroTro.Transport.Updates;

namespace PelroTro.MasterApp;

/// <summary>Closes the app through WPF's normal shutdown, so App.OnExit stops the session and the host first.</summary>
public sealed class WpfUpdateApplicationLifetime : IUpdateApplicationLifetime
{
    public void RequestShutdownForUpdate()
    {
        var application = Application.Current;
        // There is nothing to close when no application exists or shutdown has already begun.
        if (application is null || application.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // BeginInvoke lets any thread call this. It returns without waiting for shutdown to
        // finish.
        application.Dispatcher.BeginInvoke(new Action(() => application.Shutdown()));
    }
}
