using System.Net;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Overlay;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Engineer-side packet loop of one session: IPv4 packets captured by the L3 adapter go to the
/// Gateway (only those for the selected routes, plus broadcast/multicast when allowed), and packets
/// the Gateway returns are written back to the adapter.
/// </summary>
public sealed class MasterOverlayPacketPump : IAsyncDisposable
{
    /// <summary>
    /// AddIfAllowed adds envelopes only while the batch holds fewer than this many; SendLoopAsync
    /// passes it one packet per batch.
    /// </summary>
    private const int SendBatchLimit = 64;
    private readonly IL3PacketAdapter _adapter;
    private readonly IPacketTunnelTransport _transport;
    private readonly IOverlayDiagnostics _diagnostics;
    private readonly IOptions<OverlayTransportOptions> _options;
    private readonly ILogger<MasterOverlayPacketPump> _logger;
    /// <summary>
    /// Serialises start and stop. SemaphoreSlim is not reentrant, so neither method may call the
    /// other while holding it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task[] _loops = [];
    private Guid _sessionId;
    private string _gatewayId = "";
    private IReadOnlyList<CidrBlock> _targets = [];
    private bool _allowBroadcast;
    private bool _allowMulticast;
    private long _sequence;
    private long _sent;
    private long _received;
    private long _dropped;
    private string _status = "не запущен";

    public MasterOverlayPacketPump(
        IL3PacketAdapter adapter,
        IPacketTunnelTransport transport,
        IOverlayDiagnostics diagnostics,
        IOptions<OverlayTransportOptions> options,
        ILogger<MasterOverlayPacketPump> logger)
    {
        _adapter = adapter;
        _transport = transport;
        _diagnostics = diagnostics;
        _options = options;
        _logger = logger;
    }

    public string Status => Volatile.Read(ref _status);

    public async Task StartAsync(
        Guid sessionId,
        string gatewayId,
        IReadOnlyList<string> targets,
        bool allowBroadcast,
        bool allowMulticast,
        CancellationToken cancellationToken = default)
    {
        // The previous session is stopped before the semaphore is taken, because StopAsync
        // acquires the same semaphore and would wait forever if called inside.
        await StopAsync();
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // When the pump is disabled, no loops start and _cts stays null, so a later StopAsync
            // returns at once.
            if (!_options.Value.EnablePacketPump)
            {
                SetStatus("выключен в настройках (OverlayTransport:EnablePacketPump)");
                return;
            }

            _sessionId = sessionId;
            _gatewayId = gatewayId;
            // Targets that fail to parse as CIDR are dropped without notice; the status below
            // still lists the raw strings.
            _targets = targets
                .Select(target => CidrBlock.TryParse(target, out var cidr) ? cidr : null)
                .OfType<CidrBlock>()
                .ToArray();
            _allowBroadcast = allowBroadcast;
            _allowMulticast = allowMulticast;
            Interlocked.Exchange(ref _sent, 0);
            Interlocked.Exchange(ref _received, 0);
            Interlocked.Exchange(ref _dropped, 0);
            if (_adapter is ISessionAwareL3PacketAdapter sessionAware)
            {
                sessionAware.SetLogicalSession(sessionId);
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Passing CancellationToken.None means both tasks always start, so Task.WhenAll in
            // StopAsync never sees a task cancelled before it ran; the loops watch the token
            // themselves.
            _loops =
            [
                Task.Run(() => SendLoopAsync(token), CancellationToken.None),
                Task.Run(() => ReceiveLoopAsync(token), CancellationToken.None)
            ];
            SetStatus($"работает: {string.Join(", ", targets)}");
            _logger.LogInformation(
                "Master overlay packet pump started. SessionId={SessionId}; GatewayId={GatewayId}; Targets={Targets}; Broadcast={Broadcast}; Multicast={Multicast}",
                sessionId,
                gatewayId,
                string.Join(",", targets),
                allowBroadcast,
                allowMulticast);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_cts is null)
            {
                return;
            }

            // The loops are stopped and awaited before the transport session is closed, so none of
            // them is still using it.
            _cts.Cancel();
            try
            {
                await Task.WhenAll(_loops);
            }
            catch (OperationCanceledException)
            {
            }

            _cts.Dispose();
            _cts = null;
            _loops = [];
            try
            {
                // A failed close is only logged; the pump is still marked stopped.
                await _transport.CloseSessionAsync(_sessionId, _gatewayId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Overlay session close failed. SessionId={SessionId}", _sessionId);
            }

            SetStatus("остановлен");
            _logger.LogInformation("Master overlay packet pump stopped. SessionId={SessionId}", _sessionId);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var packet = await _adapter.ReadPacketAsync(cancellationToken);
                // A null or empty read waits 10 ms so an idle adapter does not spin the loop.
                if (packet is null || packet.Length == 0)
                {
                    await Task.Delay(10, cancellationToken);
                    continue;
                }

                var batch = new List<OverlayPacketEnvelope>();
                AddIfAllowed(packet, batch);
                // A filtered packet was already counted as dropped in AddIfAllowed; the loop reads
                // the next packet without waiting.
                if (batch.Count == 0)
                {
                    continue;
                }

                await _transport.SendBatchAsync(batch, cancellationToken);
                foreach (var envelope in batch)
                {
                    _diagnostics.MasterPacketSent(envelope.Payload.Length);
                }

                Interlocked.Add(ref _sent, batch.Count);
                PublishCounters();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // A failed send counts as one dropped packet, whatever the batch size, and the
                // loop pauses 500 ms.
                Interlocked.Increment(ref _dropped);
                _diagnostics.MasterPacketDropped("ошибка отправки: " + exception.GetType().Name);
                SetStatus("ошибка отправки: " + exception.Message);
                _logger.LogWarning(exception, "Master overlay send failed. SessionId={SessionId}", _sessionId);
                await DelayAfterFailureAsync(cancellationToken);
            }
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var packets = await _transport.ReceiveAsync(_sessionId, _gatewayId, OverlayPacketDirection.GatewayToMaster, cancellationToken);
                if (packets.Count == 0)
                {
                    await Task.Delay(10, cancellationToken);
                    continue;
                }

                var now = DateTimeOffset.UtcNow;
                var payloads = new List<byte[]>(packets.Count);
                foreach (var packet in packets)
                {
                    // Latency is this machine's clock minus the Gateway-side timestamp, so any
                    // clock offset between the two machines is included.
                    _diagnostics.RecordOverlayLatency(OverlayPacketDirection.GatewayToMaster, now - packet.CreatedAtUtc);
                    _diagnostics.MasterPacketReceived(packet.Payload.Length);
                    payloads.Add(packet.Payload);
                }

                // Batch-capable adapters get all payloads in one call; others get one write per
                // packet, in order.
                if (_adapter is IBatchL3PacketAdapter batchAdapter)
                {
                    await batchAdapter.WritePacketsAsync(payloads, cancellationToken);
                }
                else
                {
                    foreach (var payload in payloads)
                    {
                        await _adapter.WritePacketAsync(payload, cancellationToken);
                    }
                }

                Interlocked.Add(ref _received, packets.Count);
                PublishCounters();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Every receive failure is reported as a transport reconnect, followed by a 500 ms
                // pause.
                _diagnostics.TransportReconnected();
                SetStatus("ошибка приёма: " + exception.Message);
                _logger.LogWarning(exception, "Master overlay receive failed. SessionId={SessionId}", _sessionId);
                await DelayAfterFailureAsync(cancellationToken);
            }
        }
    }

    private void AddIfAllowed(byte[] packet, List<OverlayPacketEnvelope> batch)
    {
        if (!IpPacketInspector.TryReadIpv4(packet, out var ipv4))
        {
            Interlocked.Increment(ref _dropped);
            _diagnostics.MasterPacketFiltered("не IPv4");
            return;
        }

        if (!IsAllowedDestination(ipv4.Destination))
        {
            Interlocked.Increment(ref _dropped);
            _diagnostics.MasterPacketFiltered($"адрес {ipv4.Destination} вне выбранных маршрутов");
            return;
        }

        if (batch.Count < SendBatchLimit)
        {
            batch.Add(new OverlayPacketEnvelope(
                _sessionId,
                _gatewayId,
                OverlayPacketDirection.MasterToGateway,
                Interlocked.Increment(ref _sequence),
                packet,
                DateTimeOffset.UtcNow,
                "overlay.v1"));
        }
    }

    private bool IsAllowedDestination(IPAddress destination)
    {
        var routes = _targets.Select(target => target.ToString()).ToArray();
        // Broadcast and multicast are decided only by their flags, even when the address lies
        // inside a selected route. Everything else must fall inside a parsed target; with no
        // targets, only allowed broadcast or multicast passes.
        return UdpDiscoveryClassifier.ClassifyDestination(destination, routes) switch
        {
            UdpDiscoveryKind.Broadcast => _allowBroadcast,
            UdpDiscoveryKind.Multicast => _allowMulticast,
            _ => _targets.Any(target => target.Contains(destination))
        };
    }

    private void PublishCounters()
    {
        _diagnostics.UpdateMaster(
            Interlocked.Read(ref _sent),
            Interlocked.Read(ref _received),
            Interlocked.Read(ref _dropped),
            Status);
    }

    private void SetStatus(string status) => Volatile.Write(ref _status, status);

    private static async Task DelayAfterFailureAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(500, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
