/*
 * Adapts the Windows LAN adapter service for the client command transport: each call forwards to
 * lanAdapterService and turns its results into DTOs built from strings, numbers and arrays.
 * CaptureSnapshot reads the current gateway options once and passes their published routes and LAN
 * interface id to the adapter capture. It then checks whether the stored temporary-address state
 * still fits the configured adapter, address and prefix. The apply, restore and scan methods pass
 * their arguments straight through, and scan replies are copied into an array of DTOs.
 */
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;
using PelroTro.Transport.Configuration;

namespace PelroTro.Windows.Networking.Lan;

/// <summary>
/// Exposes the Windows LAN adapter service through the client command
/// transport, converting its results to and from transport-safe DTOs.
/// </summary>
public sealed class ClientLanManagementService(
    ILanAdapterService lanAdapterService,
    IGatewayRuntimeConfiguration gatewayConfiguration) : IClientLanManagementService
{
    public ClientLanSnapshotDto CaptureSnapshot()
    {
        // Current is read once, so the routes, interface id and temporary-address fields in the
        // returned DTO all come from the same options object.
        var options = gatewayConfiguration.Current;
        var snapshot = lanAdapterService.CaptureSnapshot(
            GatewayPublishedRoutes.Get(options),
            options.LanInterfaceId);
        var temporaryState = lanAdapterService.GetTemporaryAddressState();
        // True only when the snapshot contains an adapter whose id matches the configured
        // interface id (ignoring case) and the reuse check accepts the saved temporary state for
        // that adapter with the configured address and prefix. It stays false when no adapter
        // matches.
        var temporaryActive = snapshot.Adapters.Any(adapter =>
            string.Equals(adapter.Id, options.LanInterfaceId, StringComparison.OrdinalIgnoreCase) &&
            WindowsLanAdapterService.CanReuseTemporaryAddressState(
                temporaryState,
                adapter,
                options.LanTemporaryAddress,
                options.LanTemporaryPrefixLength));

        return new ClientLanSnapshotDto(
            snapshot.CapturedAtUtc,
            options.LanInterfaceId,
            options.PublishedSubnet,
            options.LanProbeTarget,
            options.LanTemporaryAddress,
            options.LanTemporaryPrefixLength,
            temporaryActive,
            snapshot.Adapters.Select(DescribeAdapter).ToArray(),
            snapshot.Issues.Select(issue => new ClientLanIssueDto(
                    issue.Code,
                    issue.Severity.ToString(),
                    issue.Message))
                .ToArray());
    }

    public static ClientLanAdapterDto DescribeAdapter(LanAdapterDescriptor adapter) =>
        new(
            adapter.Id,
            adapter.InterfaceIndex,
            adapter.Name,
            adapter.Description,
            adapter.Status.ToString(),
            adapter.Type.ToString(),
            adapter.IsLikelyVirtual,
            adapter.Addresses.Select(address =>
                $"{address.Address}/{address.PrefixLength}").ToArray(),
            adapter.Gateways,
            adapter.DnsServers,
            adapter.DhcpEnabled,
            adapter.HasDefaultRoute);

    public async Task ApplyTemporaryAddressAsync(
        string interfaceId,
        string address,
        int prefixLength,
        CancellationToken cancellationToken = default) =>
        await lanAdapterService.ApplyTemporaryAddressAsync(
            interfaceId,
            address,
            prefixLength,
            cancellationToken);

    public Task RestoreTemporaryAddressAsync(
        CancellationToken cancellationToken = default) =>
        lanAdapterService.RestoreTemporaryAddressAsync(cancellationToken);

    public async Task<IReadOnlyList<ClientLanScanReplyDto>> ScanSubnetAsync(
        string interfaceId,
        string route,
        string preferredTarget,
        CancellationToken cancellationToken = default)
    {
        var replies = await lanAdapterService.ScanSubnetAsync(
            interfaceId,
            route,
            preferredTarget,
            cancellationToken);
        // The replies are materialized into an array, so the transport receives a finished list
        // rather than a deferred query.
        return replies.Select(reply => new ClientLanScanReplyDto(
                reply.Address,
                reply.Responded,
                reply.RoundtripTimeMs,
                reply.Error))
            .ToArray();
    }
}
