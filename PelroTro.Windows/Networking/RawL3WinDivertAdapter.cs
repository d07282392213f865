using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Channels;
using PelroTro.Core.Configuration;
using PelroTro.Core.RawL3;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Sessions;
using PelroTro.Windows.Networking.WinDivert;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking;

/// <summary>
/// Gateway forwarder without a virtual adapter: engineer packets are NAT-ed to the gateway's LAN
/// address and injected on the LAN interface through WinDivert; replies to translated ports are
/// captured, translated back and handed to the overlay. Other captured packets go back unchanged.
/// Once an access permit is set, only the equipment it lists is reachable, and only while it is valid.
/// </summary>
public sealed class RawL3WinDivertAdapter : IBatchPacketTunnelAdapter, ISessionAwareL3PacketAdapter, IGatewayAccessPermitAdapter, IDisposable
{
    private static readonly TimeSpan ReadWait = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);
    private readonly RawL3ForwarderOptions _options;
    private readonly IWinDivertSessionFactory _sessionFactory;
    private readonly RawL3PacketTranslator _translator;
    private readonly NatTable _natTable;
    private readonly IGatewayRuntimeConfiguration _gatewayConfiguration;
    private readonly ILogger<RawL3WinDivertAdapter> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly GatewayAccessPermitStore _permits = new(Options.Create(new AccessLevelOptions { Enabled = true }));
    private volatile bool _permitRequired;
    private Channel<byte[]> _incoming = CreateChannel();
    private WinDivertSession? _session;
    private CancellationTokenSource? _receiveStop;
    private Task? _receiveLoop;
    private LanInterfaceIdentity? _lan;
    private readonly object _sessionGate = new();
    private Guid _logicalSessionId = Guid.NewGuid();
    private string? _lastError;
    private long _dropped;

    public RawL3WinDivertAdapter(
        IOptions<RawL3ForwarderOptions> options,
        IWinDivertSessionFactory sessionFactory,
        RawL3PacketTranslator translator,
        NatTable natTable,
        IGatewayRuntimeConfiguration gatewayConfiguration,
        ILogger<RawL3WinDivertAdapter> logger)
    {
        _options = options.Value;
        _sessionFactory = sessionFactory;
        _translator = translator;
        _natTable = natTable;
        _gatewayConfiguration = gatewayConfiguration;
        _logger = logger;
    }

    public bool IsRunning => _session is not null;

    private Guid LogicalSessionId
    {
        get
        {
            lock (_sessionGate)
            {
                return _logicalSessionId;
            }
        }
    }

    public void SetLogicalSession(Guid sessionId)
    {
        Guid previous;
        lock (_sessionGate)
        {
            previous = _logicalSessionId;
            _logicalSessionId = sessionId;
        }

        if (previous != sessionId)
        {
            _natTable.RemoveSession(previous);
        }
    }

    public Task SetAccessPermitAsync(AccessPermitDto permit, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(permit);
        if (!Guid.TryParse(permit.SessionId, out var sessionId))
        {
            throw new ArgumentException("Неверное разрешение доступа.", nameof(permit));
        }

        _permits.AcceptServerPermit(sessionId, permit.GatewayId, permit.EngineerDeviceId, permit);
        _permitRequired = true;
        return Task.CompletedTask;
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_options.Enabled && OperatingSystem.IsWindows());

    public Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var lan = _lan;
        var status = IsRunning ? "пересылка запущена" : _lastError is null ? "пересылка остановлена" : "ошибка пересылки";
        var message = _lastError
            ?? (lan is null
                ? "Прямая пересылка в локальную сеть через WinDivert."
                : $"Локальная сеть: {lan.Name} ({lan.Address}); трансляций: {_natTable.Count}; отброшено: {Interlocked.Read(ref _dropped)}.");
        return Task.FromResult(new TunnelAdapterStatus(
            _options.Enabled,
            lan?.Name ?? "WinDivert",
            lan is null ? "" : lan.Address + "/32",
            status,
            message));
    }

    public Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default)
    {
        // Published routes come from the live gateway configuration; the LAN is re-resolved on start.
        return Task.CompletedTask;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_session is not null)
            {
                return;
            }

            if (!_options.Enabled)
            {
                throw new InvalidOperationException("Прямая пересылка в локальную сеть выключена (RawL3Forwarder:Enabled).");
            }

            try
            {
                var lan = ResolveLanInterface(_gatewayConfiguration.Current);
                WinDivertNative.Load(_options.WinDivertDllPath);
                var session = _sessionFactory.Open(BuildCaptureFilter(lan, _options));
                var version = session.GetDriverVersion();
                _lan = lan;
                _session = session;
                _incoming = CreateChannel();
                _receiveStop = new CancellationTokenSource();
                _receiveLoop = Task.Run(() => ReceiveLoopAsync(session, lan, _receiveStop.Token), CancellationToken.None);
                _lastError = null;
                _logger.LogInformation("WinDivert {Major}.{Minor} forwarding on {Interface} ({Address}, ifIndex {Index})", version.Major, version.Minor, lan.Name, lan.Address, lan.Index);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _logger.LogWarning(ex, "WinDivert forwarder failed to start");
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default)
    {
        var reader = _incoming.Reader;
        if (reader.TryRead(out var packet))
        {
            return packet;
        }

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(ReadWait);
        try
        {
            return await reader.WaitToReadAsync(wait.Token).ConfigureAwait(false) && reader.TryRead(out packet) ? packet : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default)
        => WritePacketsAsync([packet], cancellationToken);

    public async Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default)
    {
        var session = _session ?? throw new InvalidOperationException("Пересылка WinDivert не запущена.");
        var lan = _lan!;
        var options = _gatewayConfiguration.Current;
        var routes = ParseRoutes(options);
        var now = DateTimeOffset.UtcNow;
        var sessionId = LogicalSessionId;
        var batch = new List<WinDivertCapturedPacket>(packets.Count);
        foreach (var original in packets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryClassifyDestination(original, routes, options, out var multipleResponders) ||
                (_permitRequired && !_permits.IsPacketAllowed(sessionId, original, toEquipment: true)))
            {
                Interlocked.Increment(ref _dropped);
                continue;
            }

            var packet = original.ToArray();
            if (!_translator.TryTranslateEngineerToLan(packet, sessionId, lan, multipleResponders, now, out _, out var error))
            {
                Interlocked.Increment(ref _dropped);
                _logger.LogDebug("Engineer packet dropped: {Reason}", error);
                continue;
            }

            var address = new WinDivertAddress { Outbound = true, InterfaceIndex = (uint)lan.Index };
            WinDivertSession.RecalculateChecksums(packet, ref address);
            batch.Add(new WinDivertCapturedPacket(packet, address));
            if (batch.Count == 255)
            {
                await session.SendBatchAsync(batch, cancellationToken).ConfigureAwait(false);
                batch.Clear();
            }
        }

        await session.SendBatchAsync(batch, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        StopCoreAsync().GetAwaiter().GetResult();
        _permits.Dispose();
        _gate.Dispose();
    }

    /// <summary>Only packets to a published route are forwarded; broadcast and multicast only when allowed.</summary>
    internal static bool TryClassifyDestination(byte[] packet, IReadOnlyList<CidrBlock> routes, GatewayOptions options, out bool multipleResponders)
    {
        multipleResponders = false;
        if (packet.Length < 20 || packet[0] >> 4 != 4)
        {
            return false;
        }

        var destination = new IPAddress(packet.AsSpan(16, 4));
        if (packet[16] >= 224 && packet[16] <= 239)
        {
            return multipleResponders = options.IsMulticastTrafficAllowed();
        }

        var inRoute = routes.FirstOrDefault(route => route.Contains(destination));
        if (inRoute is null && !destination.Equals(IPAddress.Broadcast))
        {
            return false;
        }

        if (destination.Equals(IPAddress.Broadcast) || (inRoute is { PrefixLength: < 31 } && IsDirectedBroadcast(destination, inRoute)))
        {
            return multipleResponders = options.IsBroadcastTrafficAllowed();
        }

        return true;
    }

    internal static string BuildCaptureFilter(LanInterfaceIdentity lan, RawL3ForwarderOptions options)
    {
        var start = Math.Clamp(options.TranslatedPortStart, 1, 65535);
        var end = Math.Clamp(options.TranslatedPortEnd, start, 65535);
        return $"inbound and ifIdx == {lan.Index} and ip and ip.DstAddr == {lan.Address} and " +
               $"((tcp and tcp.DstPort >= {start} and tcp.DstPort <= {end}) or " +
               $"(udp and udp.DstPort >= {start} and udp.DstPort <= {end}) or " +
               "(icmp and icmp.Type == 0))";
    }

    private static bool IsDirectedBroadcast(IPAddress destination, CidrBlock route)
    {
        var hostMask = route.PrefixLength == 0 ? uint.MaxValue : (1u << (32 - route.PrefixLength)) - 1;
        var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(destination.GetAddressBytes());
        return (value & hostMask) == hostMask;
    }

    private static IReadOnlyList<CidrBlock> ParseRoutes(GatewayOptions options) =>
        GatewayPublishedRoutes.Get(options)
            .Select(route => CidrBlock.TryParse(route, out var cidr) ? cidr : null)
            .OfType<CidrBlock>()
            .ToArray();

    private static LanInterfaceIdentity ResolveLanInterface(GatewayOptions options)
    {
        var routes = ParseRoutes(options);
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up ||
                (!string.IsNullOrWhiteSpace(options.LanInterfaceId) &&
                 !string.Equals(network.Id.Trim('{', '}'), options.LanInterfaceId.Trim().Trim('{', '}'), StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var properties = network.GetIPProperties();
            var addresses = properties.UnicastAddresses
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                .Select(address => address.Address)
                .ToArray();
            var address = addresses.FirstOrDefault(candidate => routes.Any(route => route.Contains(candidate)))
                ?? (string.IsNullOrWhiteSpace(options.LanInterfaceId) ? null : addresses.FirstOrDefault());
            if (address is null)
            {
                continue;
            }

            return new LanInterfaceIdentity(properties.GetIPv4Properties().Index, network.Name, address, network.Id);
        }

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(options.LanInterfaceId)
            ? "Не найден сетевой адаптер с адресом в опубликованной сети. Выберите адаптер локальной сети в настройках клиента."
            : "Выбранный адаптер локальной сети не подключён или не имеет IPv4-адреса.");
    }

    private async Task ReceiveLoopAsync(WinDivertSession session, LanInterfaceIdentity lan, CancellationToken token)
    {
        var lastSweep = DateTimeOffset.UtcNow;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var captured = await session.ReceiveBatchAsync(64, token).ConfigureAwait(false);
                var now = DateTimeOffset.UtcNow;
                var passThrough = new List<WinDivertCapturedPacket>();
                foreach (var item in captured)
                {
                    if (_translator.TryTranslateLanToEngineer(item.Packet, lan.Index, now, out var mapping, out _))
                    {
                        if ((_permitRequired && !_permits.IsPacketAllowed(mapping!.OriginalKey.LogicalSessionId, item.Packet, toEquipment: false)) ||
                            !_incoming.Writer.TryWrite(item.Packet))
                        {
                            Interlocked.Increment(ref _dropped);
                        }
                    }
                    else
                    {
                        // Not a reply to a translated flow: the gateway's own traffic goes on unchanged.
                        passThrough.Add(item);
                    }
                }

                if (passThrough.Count > 0)
                {
                    await session.SendBatchAsync(passThrough, token).ConfigureAwait(false);
                }

                if (now - lastSweep >= SweepInterval)
                {
                    _natTable.SweepExpired(now);
                    lastSweep = now;
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Stopping interrupts a receive or a re-send in flight.
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _logger.LogWarning(ex, "WinDivert receive loop stopped");
            _ = Task.Run(() => StopAfterFailureAsync(session));
        }
        finally
        {
            _incoming.Writer.TryComplete();
        }
    }

    private async Task StopAfterFailureAsync(WinDivertSession failed)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (ReferenceEquals(_session, failed))
            {
                await StopCoreAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync()
    {
        var session = _session;
        _session = null;
        if (session is null)
        {
            return;
        }

        _receiveStop?.Cancel();
        session.Shutdown();
        if (_receiveLoop is not null)
        {
            await _receiveLoop.ConfigureAwait(false);
        }

        session.Dispose();
        _receiveStop?.Dispose();
        _receiveStop = null;
        _receiveLoop = null;
        _natTable.RemoveSession(LogicalSessionId, NatMappingRemovalReason.Shutdown);
    }

    private static Channel<byte[]> CreateChannel() =>
        Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4096)
        {
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
}
