/*
 * Maps the transport layer's packet adapter interfaces onto a single ITunnelAdapter, finding each
 * optional capability by type-testing the wrapped adapter. Lifecycle and status calls always
 * forward. Packet I/O turns into no-ops when the backend cannot carry packets. Recovery and
 * access-permit calls throw NotSupportedException when the backend does not support them.
 */
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Transport.Overlay;

namespace PelroTro.Windows.Networking;

public sealed class WindowsL3PacketAdapter : IL3PacketAdapter, IBatchL3PacketAdapter, IEngineerNetworkRecovery, ISessionAwareL3PacketAdapter, INativeDiscoveryL3PacketAdapter, IGatewayAccessPermitAdapter
{
    private readonly ITunnelAdapter _tunnelAdapter;

    public WindowsL3PacketAdapter(ITunnelAdapter tunnelAdapter)
    {
        _tunnelAdapter = tunnelAdapter;
    }

    /// <summary>
    /// The NotSupportedException is thrown directly from this call, not returned as a faulted task.
    /// </summary>
    public Task SetAccessPermitAsync(
        PelroTro.Protocol.Sessions.AccessPermitDto? permit,
        CancellationToken cancellationToken = default) =>
        _tunnelAdapter is IGatewayAccessPermitAdapter gate
            ? gate.SetAccessPermitAsync(permit, cancellationToken)
            : throw new NotSupportedException("Gateway native adapter requires a system component with access permit support.");

    /// <summary>
    /// A backend that declares the discovery interface decides for itself; otherwise only the
    /// WinDivert adapter counts as supporting discovery.
    /// </summary>
    public bool SupportsNativeDiscovery =>
        _tunnelAdapter is INativeDiscoveryL3PacketAdapter discovery
            ? discovery.SupportsNativeDiscovery
            : _tunnelAdapter is RawL3WinDivertAdapter;

    public Task RestoreAsync(
        Guid sessionId,
        IReadOnlyList<string> routes,
        CancellationToken cancellationToken) =>
        _tunnelAdapter is IEngineerNetworkRecovery recovery
            ? recovery.RestoreAsync(sessionId, routes, cancellationToken)
            : throw new NotSupportedException("Адаптер не поддерживает восстановление VPN.");
    /// <summary>
    /// Backends without session awareness ignore the id.
    /// </summary>
    public void SetLogicalSession(Guid sessionId)
    {
        if (_tunnelAdapter is ISessionAwareL3PacketAdapter session) session.SetLogicalSession(sessionId);
    }

    public async Task<PacketTunnelStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = await _tunnelAdapter.GetStatusAsync(cancellationToken);
        // A null backend message becomes an empty string.
        return new PacketTunnelStatus(status.IsAvailable, status.Status, status.Message ?? "");
    }

    /// <summary>
    /// Only the published subnet reaches the backend; adapterAddress is not used.
    /// </summary>
    public Task ConfigureAsync(string adapterAddress, string publishedSubnet, CancellationToken cancellationToken = default) =>
        _tunnelAdapter.ConfigureAsync(publishedSubnet, cancellationToken);

    public Task StartAsync(CancellationToken cancellationToken = default) =>
        _tunnelAdapter.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        _tunnelAdapter.StopAsync(cancellationToken);

    /// <summary>
    /// Returns null at once for backends without packet I/O, so read loops get no data rather than
    /// an error.
    /// </summary>
    public ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default)
    {
        return _tunnelAdapter is IPacketTunnelAdapter packetAdapter
            ? packetAdapter.ReadPacketAsync(cancellationToken)
            : ValueTask.FromResult<byte[]?>(null);
    }

    /// <summary>
    /// For backends without packet I/O the packet is discarded and the task completes.
    /// </summary>
    public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default)
    {
        return _tunnelAdapter is IPacketTunnelAdapter packetAdapter
            ? packetAdapter.WritePacketAsync(packet, cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Uses the backend's batch write when it has one. Otherwise it writes packets one at a time
    /// and checks cancellation before each, so a cancelled batch stops partway with the earlier
    /// packets already written.
    /// </summary>
    public async Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default)
    {
        if (_tunnelAdapter is IBatchPacketTunnelAdapter batchPacketAdapter)
        {
            await batchPacketAdapter.WritePacketsAsync(packets, cancellationToken);
            return;
        }

        foreach (var packet in packets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WritePacketAsync(packet, cancellationToken);
        }
    }
}
