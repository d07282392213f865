using System.Windows;
using System.Windows.Threading;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;

namespace PelroTro.MasterApp;

/// <summary>Asks the person at this computer to allow a remote command (policy "с подтверждением").</summary>
public sealed class WpfCommandApprovalService : ICommandApprovalService
{
    /// <summary>
    /// Any outcome other than an explicit "Yes" denies: no application, shutdown started,
    /// cancellation, or closing the box.
    /// </summary>
    public async Task<bool> ApproveAsync(DeviceCommandDto command, CancellationToken cancellationToken = default)
    {
        var application = Application.Current;
        if (application is null || application.Dispatcher.HasShutdownStarted)
        {
            return false;
        }

        try
        {
            // The token cancels only before the delegate starts. Once the modal box is open, it is
            // checked after the answer instead.
            return await application.Dispatcher.InvokeAsync(
                () =>
                {
                    var text = $"Инженер запрашивает выполнение команды «{command.Type}» на этом компьютере.\n\nРазрешить выполнение?";
                    // A hidden or absent main window is not used as the owner, so the box appears
                    // on its own.
                    var owner = application.MainWindow is { IsVisible: true } window ? window : null;
                    var answer = owner is null
                        ? MessageBox.Show(text, "PelroTro: подтверждение команды", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                        : MessageBox.Show(owner, text, "PelroTro: подтверждение команды", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    // A cancellation that arrives while the box is open still denies, even after
                    // "Yes".
                    return answer == MessageBoxResult.Yes && !cancellationToken.IsCancellationRequested;
                },
                DispatcherPriority.Normal,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
