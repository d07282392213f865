using System.Runtime.InteropServices;

namespace PelroTro.Windows.Clipboard;

/// <summary>Clipboard access through WPF; calls from other threads run on the UI (or a temporary STA) thread.</summary>
public sealed class WpfClipboardService : IClipboardService
{
    public string? GetText() => RunSta(() =>
    {
        try
        {
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    });

    public void SetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        RunSta(() =>
        {
            System.Windows.Clipboard.SetDataObject(text, copy: true);
            return true;
        });
    }

    public bool TrySetText(string text, Func<Func<bool>, bool>? commit = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return RunSta(() =>
        {
            bool Write()
            {
                try
                {
                    System.Windows.Clipboard.SetDataObject(text, copy: true);
                    return true;
                }
                catch (ExternalException)
                {
                    return false;
                }
            }

            return commit is null ? Write() : commit(Write);
        });
    }

    private static T RunSta<T>(Func<T> action)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return action();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is { HasShutdownStarted: false })
        {
            return dispatcher.Invoke(action);
        }

        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                result = action();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return failure is null ? result : throw failure;
    }
}
