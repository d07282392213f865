using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public interface ICommandAgentClient
{
    Task<IReadOnlyList<DeviceCommandDto>> PollAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<bool> TryClaimAsync(string commandId, CancellationToken cancellationToken = default) => Task.FromResult(true);
    Task EnqueueAsync(DeviceCommandDto command, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommandResultRequest>> GetResultsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommandResultRequest>> GetResultsForCommandAsync(string commandId, CancellationToken cancellationToken = default) => GetResultsAsync(cancellationToken);
    Task ReportResultAsync(CommandResultRequest request, CancellationToken cancellationToken = default);
}
