/*
 * Models the keys and per-flow records of a NAT table. A flow is identified by its original key on
 * the sending side and by reverse keys on the LAN side, which is keyed by interface index and
 * translated address and port. NatMapping keeps lock-free counters and a last-activity time that
 * Observe updates on every packet. It tracks TCP connection state under a private lock.
 */
using System.Net;

namespace PelroTro.Core.RawL3;

public readonly record struct NatOriginalKey(Guid LogicalSessionId, RawIpProtocol Protocol, IPAddress SourceAddress, ushort SourcePortOrIdentifier, IPAddress DestinationAddress, ushort DestinationPort);

public readonly record struct NatReverseKey(RawIpProtocol Protocol, int LanInterfaceIndex, IPAddress TranslatedAddress, ushort TranslatedPortOrIdentifier, IPAddress RemoteAddress, ushort RemotePort);

/// <summary>
/// Unlike NatReverseKey it has no remote address, so equal keys match replies from any remote
/// address on that port.
/// </summary>
internal readonly record struct NatDiscoveryReverseKey(RawIpProtocol Protocol, int LanInterfaceIndex, IPAddress TranslatedAddress, ushort TranslatedPortOrIdentifier, ushort RemotePort);

internal readonly record struct NatPortLeaseKey(RawIpProtocol Protocol, int LanInterfaceIndex, IPAddress TranslatedAddress, ushort PortOrIdentifier);

public sealed record NatMappingRequest(NatOriginalKey OriginalKey, LanInterfaceIdentity LanInterface, bool AllowMultipleResponders = false);

public sealed class NatMapping
{
    /// <summary>
    /// Ticks are held as a long so Interlocked can read and write them atomically; LastActivityUtc
    /// rebuilds them with a zero offset.
    /// </summary>
    private long _lastActivityUtcTicks;
    private long _packetsEngineerToLan;
    private long _packetsLanToEngineer;
    private long _bytesEngineerToLan;
    private long _bytesLanToEngineer;
    private bool _finEngineer;
    private bool _finLan;
    private NatTcpState _tcpState;
    private NatMappingRemovalReason _removalReason;
    /// <summary>
    /// Guards the TCP state, both FIN flags and the removal reason as one unit, while the counters
    /// rely on Interlocked instead.
    /// </summary>
    private readonly object _stateGate = new();

    internal NatMapping(NatMappingRequest request, ushort translatedPortOrIdentifier, DateTimeOffset now)
    {
        OriginalKey = request.OriginalKey;
        LanInterface = request.LanInterface;
        TranslatedPortOrIdentifier = translatedPortOrIdentifier;
        AllowMultipleResponders = request.AllowMultipleResponders;
        CreatedAtUtc = now;
        _lastActivityUtcTicks = now.UtcTicks;
    }
    public NatOriginalKey OriginalKey { get; }
    public LanInterfaceIdentity LanInterface { get; }
    public ushort TranslatedPortOrIdentifier { get; }
    public bool AllowMultipleResponders { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset LastActivityUtc => new(Interlocked.Read(ref _lastActivityUtcTicks), TimeSpan.Zero);
    public long PacketsEngineerToLan => Interlocked.Read(ref _packetsEngineerToLan);
    public long PacketsLanToEngineer => Interlocked.Read(ref _packetsLanToEngineer);
    public long BytesEngineerToLan => Interlocked.Read(ref _bytesEngineerToLan);
    public long BytesLanToEngineer => Interlocked.Read(ref _bytesLanToEngineer);
    public NatTcpState TcpState { get { lock (_stateGate) { return _tcpState; } } }
    public NatMappingRemovalReason RemovalReason { get { lock (_stateGate) { return _removalReason; } } }

    public void Observe(NatPacketDirection direction, int packetBytes, byte tcpFlags, DateTimeOffset now)
    {
        Interlocked.Exchange(ref _lastActivityUtcTicks, now.UtcTicks);
        if (direction == NatPacketDirection.EngineerToLan)
        {
            Interlocked.Increment(ref _packetsEngineerToLan); Interlocked.Add(ref _bytesEngineerToLan, packetBytes);
        }
        else
        {
            Interlocked.Increment(ref _packetsLanToEngineer); Interlocked.Add(ref _bytesLanToEngineer, packetBytes);
        }
        // Non-TCP packets still update activity and counters above but never touch the TCP state.
        if (OriginalKey.Protocol != RawIpProtocol.Tcp) return;
        lock (_stateGate)
        {
            const byte FIN = 1, SYN = 2, RST = 4, ACK = 16;
            // RST wins over any other flag in the same packet.
            if ((tcpFlags & RST) != 0) { _tcpState = NatTcpState.Reset; return; }
            if ((tcpFlags & FIN) != 0)
            {
                if (direction == NatPacketDirection.EngineerToLan) _finEngineer = true; else _finLan = true;
                // Closed needs a FIN seen from each direction; a single FIN only gives Finishing.
                _tcpState = _finEngineer && _finLan ? NatTcpState.Closed : NatTcpState.Finishing;
            }
            else if ((tcpFlags & SYN) != 0 && (tcpFlags & ACK) == 0) _tcpState = NatTcpState.SynSeen;
            else if ((tcpFlags & ACK) != 0 && _tcpState is NatTcpState.SynSeen or NatTcpState.Established) _tcpState = NatTcpState.Established;
        }
    }
    /// <summary>
    /// Taken under the same lock, so RemovalReason readers never see a torn update.
    /// </summary>
    internal void MarkRemoved(NatMappingRemovalReason reason) { lock (_stateGate) _removalReason = reason; }
}
