/*
 * Runs tracert or pathping remotely by sending a RunNetworkTools command to a gateway device and
 * polling command results until that device reports a final status. Every poll hands the latest
 * parsed result to the snapshot callback. ensureSession runs before sending and before each poll,
 * so an exception from it aborts the run. One deadline derived from the request bounds the whole
 * operation.
 */
using System.Text.Json;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Отправляет tracert/pathping только spare master-у активного сеанса.</summary>
public sealed class GatewayNetworkToolsClient(ICommandAgentClient commands, string engineerDeviceId,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>
    /// Injectable so the one-second poll wait can be replaced; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? ((duration, token) => Task.Delay(duration, token));

    /// <summary>Выполняет маршрут и публикует последний корректный hop-снимок.</summary>
    public async Task<NetworkToolsResult> RunAsync(string gatewayId, Guid sessionId, NetworkToolsRequest request,
        Action ensureSession, Action<NetworkToolsResult> snapshot, CancellationToken cancellationToken)
    {
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Example: if CalculateTimeout returns 60 seconds, tracert gets 90 seconds overall and
        // pathping 150.
        operationCts.CancelAfter(CommandDispatchPolicy.CalculateTimeout(request.TimeoutAt.AddSeconds(5))
            + TimeSpan.FromSeconds(request.Tool == NetworkToolType.Pathping ? 90 : 30));
        ensureSession();
        var command = CreateCommand(gatewayId, sessionId, request);
        // Sending is outside the try, so a deadline hit here surfaces as
        // OperationCanceledException, not TimeoutException.
        await commands.CreateCommandAsync(command, operationCts.Token);
        try
        {
            while (!operationCts.IsCancellationRequested)
            {
                ensureSession();
                // Only rows for this command from this gateway are kept, and the one with the
                // latest completion time wins.
                var row = (await commands.ListResultsAsync(1, operationCts.Token)).Where(row => row.CommandId == command.CommandId
                    && row.DeviceId == gatewayId).MaxBy(row => row.CompletedAtUtc);
                if (row != null)
                {
                    var result = NetworkToolsWire.ParseResult(row.ResultJson);
                    snapshot(result);
                    // Any other status counts as intermediate; the snapshot is still published and
                    // polling continues.
                    if (row.ResultStatus is "succeeded" or "failed") return result;
                }
                await _delay(TimeSpan.FromSeconds(1), operationCts.Token);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        // Cancellation by the caller propagates as OperationCanceledException; only the internal
        // deadline reaches the TimeoutException below.
        cancellationToken.ThrowIfCancellationRequested();
        throw new TimeoutException($"{(request.Tool == NetworkToolType.Pathping ? "Pathping" : "Tracert")} через spare master не вернул результат.");
    }

    /// <summary>
    /// Each call makes a fresh command id, and the engineer device id is sent as the owning master.
    /// </summary>
    private DeviceCommandDto CreateCommand(string gatewayId, Guid sessionId, NetworkToolsRequest request) => new(Guid.NewGuid().ToString("N"), gatewayId,
        DeviceCommandType.RunNetworkTools, DateTimeOffset.UtcNow,
        new Dictionary<string, string>
        {
            ["networkToolsRequest"] = NetworkToolsWire.SerializeRequest(request), ["target"] = request.Target,
            ["sessionId"] = sessionId.ToString(), ["ownerMasterDeviceId"] = engineerDeviceId
        });
}
