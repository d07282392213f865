/*
 * Approval service that approves every command at once, without inspecting it or awaiting
 * anything.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public sealed class AllowCommandApprovalService : ICommandApprovalService
{
    public Task<bool> ApproveAsync(DeviceCommandDto command, CancellationToken cancellationToken = default) => Task.FromResult(true);
}
