/*
 * Keeps trying to return the endpoint selector to its primary server in the background. Each pass
 * calls TryRecoverPrimaryAsync, or RecheckNetworkAsync right after a network address change, then
 * waits up to five seconds for the next change. Failures other than shutdown are logged and the
 * loop continues until the host stops.
 */
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Периодически проверяет, можно ли вернуться на основной endpoint.
/// Изменение сети планирует немедленную повторную проверку.
/// </summary>
public sealed class ServerEndpointRecoveryWorker : BackgroundService
{
    private IServerEndpointSelector _endpointSelector;
    private ILogger<ServerEndpointRecoveryWorker> _logger;

    public ServerEndpointRecoveryWorker(
        IServerEndpointSelector endpointSelector,
        ILogger<ServerEndpointRecoveryWorker> logger)
    {
        _endpointSelector = endpointSelector;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Серии сетевых событий разных адаптеров объединяются в один
        // внутренний сигнал.
        var changes = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });
        void onNetworkChanged(object? sender, EventArgs args) => changes.Writer.TryWrite(true);
        NetworkChange.NetworkAddressChanged += onNetworkChanged;
        try
        {
            // False on the first pass and after a quiet five-second wait, true after a network
            // change.
            var recheckedNetwork = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (recheckedNetwork)
                        await _endpointSelector.RecheckNetworkAsync(stoppingToken).ConfigureAwait(false);
                    else
                        await _endpointSelector.TryRecoverPrimaryAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                { return; }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "PelroTro endpoint recovery probe failed.");
                }

                using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                wait.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    // Returns early when a signal arrives, otherwise the five-second cancel ends
                    // the wait for a routine periodic attempt.
                    await changes.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
                    // Дать распространиться маршруту перед повторной проверкой.
                    await Task.Delay(TimeSpan.FromMilliseconds(300), stoppingToken)
                        .ConfigureAwait(false);
                    // Drains signals that arrived during the 300 ms pause so they don't trigger a
                    // second immediate recheck.
                    while (changes.Reader.TryRead(out _)) { }
                    recheckedNetwork = true;
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                    // Only the five-second timeout lands here. Shutdown cancellation passes to the
                    // outer handler.
                    recheckedNetwork = false;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            // Unsubscribing on exit stops the static event from keeping the channel alive after
            // the service ends.
            NetworkChange.NetworkAddressChanged -= onNetworkChanged;
        }
    }
}
