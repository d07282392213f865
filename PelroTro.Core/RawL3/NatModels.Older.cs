using System.Net;
using System.Net.Sockets;

namespace PelroTro.Core.RawL3;

/// <summary>
/// State owned by the caller's logical LAN interface rather than by the original peer or TCP socket.
/// </summary>
public readonly record struct NatLanInterface
{
    /// <summary>
    /// Initializes a LAN interface identity.
    /// </summary>
    public NatLanInterface(Guid Id, int Index, IPAddress Address, byte PrefixLength)
    {
        // An empty id is rejected so that every interface carries a real identity.
        if (Id == Guid.Empty)
        {
            throw new ArgumentException("LAN interface id is required.", nameof(Id));
        }

        // The index is part of every lease and reverse key, so it must lie in 1 through 65535.
        if (Index is <= 0 or > 0xffff)
        {
            throw new ArgumentOutOfRangeException(nameof(Index));
        }

        if (Address is null || Address.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("IPv4 LAN interface address is required.", nameof(Address));
        }

        // PrefixLength is a byte, so this accepts 0 through 31 and rejects 32 or more.
        if (PrefixLength is > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(PrefixLength));
        }

        this.Id = Id;
        this.Index = Index;
        this.Address = Address;
        this.PrefixLength = PrefixLength;
    }

    /// <summary>
    /// Gets the stable logical interface id.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Gets the non-zero interface index used in lease keys.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Gets the private LAN IPv4 address.
    /// </summary>
    public IPAddress Address { get; init; }

    /// <summary>
    /// Gets the private LAN prefix length from 0 through 31.
    /// </summary>
    public byte PrefixLength { get; init; }
}

/// <summary>
/// Original packet identity before NAT translation.
/// </summary>
public readonly record struct NatOriginalKey(
    Guid LogicalSessionId,
    RawIpProtocol Protocol,
    IPAddress SourceAddress,
    ushort SourcePortOrIdentifier,
    IPAddress DestinationAddress,
    ushort DestinationPort);

/// <summary>
/// Inbound packet identity matched against a NAT mapping.
/// </summary>
public readonly record struct NatReverseKey(
    RawIpProtocol Protocol,
    int LanInterfaceIndex,
    IPAddress TranslatedAddress,
    ushort TranslatedPortOrIdentifier,
    IPAddress RemoteAddress,
    ushort RemotePort);

/// <summary>
/// Requested or completed NAT mapping.
/// </summary>
public sealed record NatMappingRequest(
    NatOriginalKey OriginalKey,
    NatLanInterface LanInterface,
    bool AllowMultipleResponders = false);

/// <summary>
/// Single-threaded NAT mapping with protocol-specific lifecycle state.
/// </summary>
public sealed class NatMapping
{
    /// <summary>
    /// The counters are updated and read with Interlocked. The timestamp, TCP state and removal
    /// reason are plain fields, in keeping with the single-threaded contract.
    /// </summary>
    private DateTimeOffset _lastActivityUtc;
    private long _outboundPackets;
    private long _inboundPackets;
    private long _outboundBytes;
    private long _inboundBytes;
    private NatTcpState _tcpState = NatTcpState.None;
    private NatMappingRemovalReason _removalReason = NatMappingRemovalReason.None;

    internal NatMapping(
        NatMappingRequest request,
        ushort translatedPortOrIdentifier,
        DateTimeOffset now)
    {
        OriginalKey = request.OriginalKey;
        LanInterface = request.LanInterface;
        AllowMultipleResponders = request.AllowMultipleResponders;
        TranslatedPortOrIdentifier = translatedPortOrIdentifier;
        CreatedUtc = now;
        _lastActivityUtc = now;
    }

    /// <summary>
    /// Gets the original reverse-lookup key.
    /// </summary>
    public NatOriginalKey OriginalKey { get; }

    /// <summary>
    /// Gets the LAN interface snapshot used for translation.
    /// </summary>
    public NatLanInterface LanInterface { get; }

    /// <summary>
    /// Gets whether an explicitly configured discovery broadcast accepts replies from any LAN host.
    /// </summary>
    public bool AllowMultipleResponders { get; }

    /// <summary>
    /// Gets the translated source TCP/UDP port or ICMP echo identifier.
    /// </summary>
    public ushort TranslatedPortOrIdentifier { get; }

    /// <summary>
    /// Gets when the mapping was created.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; }

    /// <summary>
    /// Gets the lifecycle timestamp advanced by outbound and inbound activity.
    /// </summary>
    public DateTimeOffset LastActivityUtc => _lastActivityUtc;

    /// <summary>
    /// Gets the current lightweight TCP state.
    /// </summary>
    public NatTcpState TcpState => _tcpState;

    /// <summary>
    /// Gets statistics snapshot.
    /// </summary>
    public NatMappingStatistics Statistics => new(
        CreatedUtc,
        _lastActivityUtc,
        Interlocked.Read(ref _outboundPackets),
        Interlocked.Read(ref _inboundPackets),
        Interlocked.Read(ref _outboundBytes),
        Interlocked.Read(ref _inboundBytes),
        TcpState,
        _removalReason);

    /// <summary>
    /// This advances the idle clock that SweepExpired measures, then counts the packet and feeds
    /// its flags to the TCP state machine.
    /// </summary>
    internal void MarkOutbound(int bytes, DateTimeOffset now, byte tcpFlags)
    {
        _lastActivityUtc = now;
        Interlocked.Increment(ref _outboundPackets);
        Interlocked.Add(ref _outboundBytes, bytes);
        AdvanceTcp(tcpFlags);
    }

    internal void MarkInbound(int bytes, DateTimeOffset now, byte tcpFlags)
    {
        _lastActivityUtc = now;
        Interlocked.Increment(ref _inboundPackets);
        Interlocked.Add(ref _inboundBytes, bytes);
        AdvanceTcp(tcpFlags);
    }

    /// <summary>
    /// This only records the reason; taking the mapping out of the indexes is done by
    /// NatTable.Remove.
    /// </summary>
    internal void MarkRemoved(NatMappingRemovalReason reason)
    {
        _removalReason = reason;
    }

    /// <summary>
    /// RST wins over every other flag. A FIN moves the state to Finishing, and a second FIN in
    /// either direction moves it to Closed. A SYN without ACK moves it to SynSeen. An ACK only
    /// confirms a state that is already SynSeen or Established, so an ACK that arrives first leaves
    /// the state at None.
    /// </summary>
    private void AdvanceTcp(byte flags)
    {
        // Mappings for UDP and ICMP always keep TcpState None.
        if (OriginalKey.Protocol != RawIpProtocol.Tcp)
        {
            return;
        }

        // These bit values follow the TCP header flags byte.
        const byte fin = 0x01;
        const byte syn = 0x02;
        const byte rst = 0x04;
        const byte ack = 0x10;
        if ((flags & rst) != 0)
        {
            _tcpState = NatTcpState.Reset;
        }
        else if ((flags & fin) != 0)
        {
            _tcpState = _tcpState == NatTcpState.Finishing
                ? NatTcpState.Closed
                : NatTcpState.Finishing;
        }
        else if ((flags & syn) != 0 && (flags & ack) == 0)
        {
            _tcpState = NatTcpState.SynSeen;
        }
        else if ((flags & ack) != 0 &&
            _tcpState is NatTcpState.SynSeen or NatTcpState.Established)
        {
            _tcpState = NatTcpState.Established;
        }
    }
}
