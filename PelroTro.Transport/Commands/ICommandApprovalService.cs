/*
 * Declares an asynchronous yes-or-no approval of an incoming device command.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public interface ICommandApprovalService
{
    Task<bool> ApproveAsync(DeviceCommandDto command, CancellationToken cancellationToken = default);
}
