/*
 * Contract for the command channel: polling, claiming, enqueueing and result exchange. Default
 * members let simpler implementations supply only poll, enqueue, result fetch, report and listing.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public interface ICommandAgentClient
{
    Task<IReadOnlyList<DeviceCommandDto>> PollAsync(string deviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// By default every claim succeeds, so every polled command is processed.
    /// </summary>
    Task<bool> TryClaimAsync(string commandId, CancellationToken cancellationToken = default) => Task.FromResult(true);
    Task EnqueueAsync(DeviceCommandDto command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommandResultRequest>> GetResultsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// By default commandId is ignored and all results are returned; callers must filter.
    /// </summary>
    Task<IReadOnlyList<CommandResultRequest>> GetResultsForCommandAsync(string commandId, CancellationToken cancellationToken = default) => GetResultsAsync(cancellationToken);
    Task ReportResultAsync(CommandResultRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// By default creating a command is the same as enqueueing it.
    /// </summary>
    Task CreateCommandAsync(DeviceCommandDto command, CancellationToken cancellationToken = default) => EnqueueAsync(command, cancellationToken);
    /// <summary>Reported results, newest first; page 1 is the newest page.</summary>
    Task<IReadOnlyList<CommandResultRow>> ListResultsAsync(int page, CancellationToken cancellationToken = default);
}
