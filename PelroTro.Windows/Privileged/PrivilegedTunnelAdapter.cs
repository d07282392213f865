using PelroTro.Core.Configuration;
using PelroTro.Privileged;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Networking;

namespace PelroTro.Windows.Privileged;

/// <summary>
/// The L3 adapter as the privileged service runs it: this process holds a lease and sends the
/// network.* operations; packets travel over the service channel in bounded batches.
/// </summary>
public sealed class PrivilegedTunnelAdapter : IBatchPacketTunnelAdapter, ISessionAwareL3PacketAdapter,
    IEngineerNetworkRecovery, IGatewayAccessPermitAdapter, INativeDiscoveryL3PacketAdapter
{
    private readonly IPrivilegedClient _client;
    private readonly IGatewayRuntimeConfiguration? _gatewayConfiguration;
    private readonly object _gate = new();
    private readonly Queue<byte[]> _received = new();
    private Guid? _leaseId;
    private Guid _serviceEpoch;
    private Guid _logicalSessionId;
    private string _cidr = "";
    private AccessPermitDto? _accessPermit;

    public PrivilegedTunnelAdapter(IPrivilegedClient client, IGatewayRuntimeConfiguration? gatewayConfiguration = null)
    {
        _client = client;
        _gatewayConfiguration = gatewayConfiguration;
    }

    public bool SupportsNativeDiscovery => _client.Role == PrivilegedRole.Gateway;

    public Guid ServiceEpoch
    {
        get
        {
            lock (_gate)
            {
                return _serviceEpoch;
            }
        }
    }

    public Guid RequireLease()
    {
        lock (_gate)
        {
            return _leaseId ?? throw new InvalidOperationException("Сетевой адаптер PelroTro не запущен.");
        }
    }

    public void SetLogicalSession(Guid sessionId)
    {
        lock (_gate)
        {
            _logicalSessionId = sessionId;
        }
    }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        if (_client.Role == PrivilegedRole.Gateway)
        {
            return true;
        }

        var probe = await _client.CallAsync<NetworkEmptyResponse, Networking.Wintun.WintunRuntimeProbeResult>(
            PrivilegedNetworkOperations.WintunStatus, new NetworkEmptyResponse(), cancellationToken).ConfigureAwait(false);
        return probe.IsReady;
    }

    public async Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        Guid lease;
        lock (_gate)
        {
            lease = _leaseId ?? Guid.Empty;
        }

        var snapshot = await _client.CallAsync<NetworkLeaseRequest, NetworkLeaseSnapshot>(
            PrivilegedNetworkOperations.Status, new NetworkLeaseRequest(lease), cancellationToken).ConfigureAwait(false);
        return snapshot.AdapterStatus ?? new TunnelAdapterStatus(
            snapshot.State == NetworkLeaseState.Active,
            "PelroTro",
            "",
            snapshot.State switch
            {
                NetworkLeaseState.Active => "адаптер запущен",
                NetworkLeaseState.CleanupRequired => "требуется очистка",
                NetworkLeaseState.OwnerMismatch => "адаптер занят другим приложением",
                _ => "адаптер остановлен"
            },
            "Сетью управляет системный компонент PelroTro.");
    }

    public async Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default)
    {
        var route = PrivilegedNetworkValidation.NormalizeRoute(cidr);
        Guid? lease;
        lock (_gate)
        {
            _cidr = route;
            lease = _leaseId;
        }

        if (lease is { } id)
        {
            await ConfigureLeaseAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        NetworkStartRequest request;
        lock (_gate)
        {
            if (_leaseId is not null)
            {
                return;
            }

            request = BuildRequest();
        }

        var started = await _client.CallAsync<NetworkStartRequest, NetworkStartedResponse>(
            PrivilegedNetworkOperations.Start, request, cancellationToken).ConfigureAwait(false);
        RequirePermitEnforced(request.AccessPermit, started.AccessPermitEnforced);
        lock (_gate)
        {
            _leaseId = started.LeaseId;
            _serviceEpoch = started.ServiceEpoch;
            _received.Clear();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Guid? lease;
        lock (_gate)
        {
            lease = _leaseId;
            _leaseId = null;
            _received.Clear();
        }

        if (lease is { } id)
        {
            await _client.CallAsync<NetworkLeaseRequest, NetworkEmptyResponse>(
                PrivilegedNetworkOperations.Stop, new NetworkLeaseRequest(id), cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_received.TryDequeue(out var queued))
            {
                return queued;
            }
        }

        var lease = RequireLease();
        var response = await _client.CallAsync<NetworkReadRequest, NetworkPacketsResponse>(
            PrivilegedNetworkOperations.Read,
            new NetworkReadRequest(lease, PrivilegedNetworkOperations.MaxPackets),
            cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (_leaseId != lease)
            {
                return null;
            }

            foreach (var packet in response.Packets ?? [])
            {
                _received.Enqueue(packet);
            }

            return _received.TryDequeue(out var next) ? next : null;
        }
    }

    public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default)
        => WritePacketsAsync([packet], cancellationToken);

    public async Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default)
    {
        var lease = RequireLease();
        foreach (var chunk in packets.Chunk(PrivilegedNetworkOperations.MaxPackets))
        {
            PrivilegedNetworkValidation.ValidatePackets(chunk);
            await _client.CallAsync<NetworkWriteRequest, NetworkEmptyResponse>(
                PrivilegedNetworkOperations.Write, new NetworkWriteRequest(lease, chunk), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveRouteAsync(string cidr, CancellationToken cancellationToken = default)
    {
        await _client.CallAsync<NetworkRouteRequest, NetworkEmptyResponse>(
            PrivilegedNetworkOperations.RemoveRoute,
            new NetworkRouteRequest(RequireLease(), PrivilegedNetworkValidation.NormalizeRoute(cidr)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// After the app's connection restarts: asks the service about this lease (network.reconcile); a lease the
    /// service no longer holds (it restarted or cleaned up) is started again, then the routes are re-added.
    /// </summary>
    public async Task RestoreAsync(Guid sessionId, IReadOnlyList<string> routes, CancellationToken cancellationToken)
    {
        var normalized = routes.Take(PrivilegedNetworkOperations.MaxRoutes).Select(PrivilegedNetworkValidation.NormalizeRoute).ToArray();
        Guid lease;
        Guid epoch;
        lock (_gate)
        {
            if (normalized.Length > 0)
            {
                _cidr = normalized[0];
            }

            lease = _leaseId ?? Guid.Empty;
            epoch = _serviceEpoch;
        }

        var snapshot = await _client.CallAsync<NetworkLeaseRequest, NetworkLeaseSnapshot>(
            PrivilegedNetworkOperations.Reconcile, new NetworkLeaseRequest(lease), cancellationToken).ConfigureAwait(false);
        SetLogicalSession(sessionId);
        if (snapshot.State != NetworkLeaseState.Active || snapshot.ServiceEpoch != epoch)
        {
            lock (_gate)
            {
                _leaseId = null;
                _received.Clear();
            }

            await StartAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (snapshot.LogicalSessionId != sessionId)
        {
            await ConfigureLeaseAsync(lease, cancellationToken).ConfigureAwait(false);
        }

        foreach (var route in normalized)
        {
            await _client.CallAsync<NetworkRouteRequest, NetworkEmptyResponse>(
                PrivilegedNetworkOperations.AddRoute, new NetworkRouteRequest(RequireLease(), route), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task SetAccessPermitAsync(AccessPermitDto permit, CancellationToken cancellationToken = default)
    {
        Guid? lease;
        lock (_gate)
        {
            _accessPermit = permit;
            lease = _leaseId;
        }

        if (lease is { } id)
        {
            await ConfigureLeaseAsync(id, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ConfigureLeaseAsync(Guid lease, CancellationToken cancellationToken)
    {
        NetworkStartRequest request;
        lock (_gate)
        {
            request = BuildRequest();
        }

        var response = await _client.CallAsync<NetworkConfigureRequest, NetworkEmptyResponse>(
            PrivilegedNetworkOperations.Configure, new NetworkConfigureRequest(lease, request), cancellationToken).ConfigureAwait(false);
        RequirePermitEnforced(request.AccessPermit, response.AccessPermitEnforced);
    }

    private static void RequirePermitEnforced(AccessPermitDto? permit, bool enforced)
    {
        if (permit is not null && !enforced)
        {
            throw new NotSupportedException("Системный компонент PelroTro не применяет разрешение доступа. Обновите PelroTro.");
        }
    }

    // Caller holds _gate.
    private NetworkStartRequest BuildRequest()
    {
        if (_client.Role != PrivilegedRole.Gateway || _gatewayConfiguration is null)
        {
            return new NetworkStartRequest(_cidr, _logicalSessionId, AccessPermit: _accessPermit);
        }

        var options = _gatewayConfiguration.Current;
        var routes = GatewayPublishedRoutes.Get(options)
            .Take(PrivilegedNetworkOperations.MaxRoutes)
            .Select(PrivilegedNetworkValidation.NormalizeRoute)
            .ToArray();
        return new NetworkStartRequest(
            string.IsNullOrEmpty(_cidr) ? routes.FirstOrDefault() ?? "" : _cidr,
            _logicalSessionId,
            PrivilegedNetworkValidation.NormalizeInterface(options.LanInterfaceId, allowEmpty: true),
            options.IsBroadcastTrafficAllowed(),
            options.IsMulticastTrafficAllowed(),
            routes,
            _accessPermit);
    }
}
