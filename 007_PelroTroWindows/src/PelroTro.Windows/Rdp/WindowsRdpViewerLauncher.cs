using System.Diagnostics;
using System.Globalization;
using PelroTro.Transport.Rdp;

namespace PelroTro.Windows.Rdp;

/// <summary>
/// Opens the Windows Remote Desktop client (mstsc.exe) on the engineer's local RDP listener and
/// returns when the window is closed; cancelling closes it.
/// </summary>
public sealed class WindowsRdpViewerLauncher : IRdpViewerLauncher
{
    public async Task RunAsync(int localPort, bool fullScreen, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "mstsc.exe"))
        {
            UseShellExecute = false
        };
        start.ArgumentList.Add("/v:127.0.0.1:" + localPort.ToString(CultureInfo.InvariantCulture));
        if (fullScreen)
        {
            start.ArgumentList.Add("/f");
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Не удалось запустить клиент удалённого рабочего стола.");
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(); }
            catch (InvalidOperationException) { }
            throw;
        }
    }
}
