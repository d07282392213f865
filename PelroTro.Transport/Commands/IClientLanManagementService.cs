/*
 * Declares Client LAN management: capturing an adapter snapshot, applying and later restoring a
 * temporary address with a prefix length, and scanning a subnet on an interface.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public interface IClientLanManagementService
{
    ClientLanSnapshotDto CaptureSnapshot();
    Task ApplyTemporaryAddressAsync(string interfaceId, string address, int prefixLength, CancellationToken cancellationToken = default);
    Task RestoreTemporaryAddressAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ClientLanScanReplyDto>> ScanSubnetAsync(string interfaceId, string route, string? preferredTarget, CancellationToken cancellationToken = default);
}
