/*
 * Splits LAN adapter work between a local reader and a privileged client. Snapshots and subnet
 * scans run through the local WindowsLanAdapterService. Applying, restoring and reading a
 * temporary address go to the privileged client. Those two mutations require the Gateway role and
 * throw for any other role. The state query returns null for other roles instead of throwing.
 */
using System.Net.Sockets;
using PelroTro.Privileged;
using PelroTro.Protocol.Sessions;
using PelroTro.Windows.Networking.Lan;

namespace PelroTro.Windows.Privileged;

public sealed class PrivilegedLanAdapterService : ILanAdapterService
{
    private readonly IPrivilegedClient _client;
    private readonly WindowsLanAdapterService _localReader;
    public PrivilegedLanAdapterService(
        IPrivilegedClient client, WindowsLanAdapterService localReader)
    { _client = client; _localReader = localReader; }
    public LanNetworkSnapshot CaptureSnapshot(
        IEnumerable<string>? publishedRoutes = null, string? selectedInterfaceId = null) =>
        _localReader.CaptureSnapshot(publishedRoutes, selectedInterfaceId);
    public Task<IReadOnlyList<LanScanReply>> ScanSubnetAsync(
        string interfaceId, string cidr, string? preferredTarget = null,
        CancellationToken cancellationToken = default) =>
        _localReader.ScanSubnetAsync(interfaceId, cidr, preferredTarget, cancellationToken);
    public Task<TemporaryLanAddressState> ApplyTemporaryAddressAsync(
        string interfaceId, string address, int prefixLength,
        CancellationToken cancellationToken = default)
    {
        RequireGateway();
        // The interface and address are checked locally before any privileged call is made. The
        // request carries the arguments exactly as they were passed.
        PrivilegedNetworkValidation.NormalizeInterface(interfaceId, false);
        PrivilegedNetworkValidation.ValidateLanAddress(address, prefixLength);
        return _client.CallAsync<NetworkLanRequest, TemporaryLanAddressState>(
            "network.lan.apply",
            new NetworkLanRequest(interfaceId, address, prefixLength), cancellationToken);
    }
    public async Task RestoreTemporaryAddressAsync(CancellationToken cancellationToken = default)
    {
        RequireGateway();
        // The reply carries nothing. It is awaited only so that completion or an error reaches the
        // caller.
        await _client.CallAsync<NetworkEmptyResponse, NetworkEmptyResponse>(
            "network.lan.restore", new NetworkEmptyResponse(false),
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs synchronously: it blocks the calling thread until the privileged call returns, and it
    /// passes no cancellation token.
    /// </summary>
    public TemporaryLanAddressState? GetTemporaryAddressState() =>
        _client.Role != PrivilegedRole.Gateway ? null : _client.CallAsync<
            NetworkEmptyResponse, TemporaryLanAddressState>(
            "network.lan.state", new NetworkEmptyResponse(false), default)
            .ConfigureAwait(false).GetAwaiter().GetResult();
    private void RequireGateway()
    {
        if (_client.Role != PrivilegedRole.Gateway)
            throw new UnauthorizedAccessException("LAN mutation belongs to Gateway.");
    }
}
