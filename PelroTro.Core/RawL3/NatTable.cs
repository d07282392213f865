/*
 * Allocates translated ports or ICMP identifiers for outbound flows and finds the owning mapping
 * again when replies arrive. Each mapping is indexed three ways: by its original flow key, by a
 * reverse key that a reply carries, and, for mappings that allow multiple responders, by a
 * discovery key that leaves out the remote address. All inserts and removals run under
 * _mutationGate, while lookups read the concurrent dictionaries without it. A caller creates
 * mappings with TryGetOrCreate and matches replies with TryFindReverse. It must call SweepExpired
 * or RemoveSession to free leased ports, because nothing else removes mappings.
 */
using System.Collections.Concurrent;
using System.Net;

namespace PelroTro.Core.RawL3;

/// <summary>
/// Bounded IPv4 NAT table with reusable indexes and explicit slot leases.
/// </summary>
public sealed class NatTable
{
    private readonly NatTableOptions _options;
    private readonly ConcurrentDictionary<NatOriginalKey, NatMapping> _byOriginal = new();
    private readonly ConcurrentDictionary<NatReverseKey, NatMapping> _byReverse = new();
    private readonly ConcurrentDictionary<NatDiscoveryReverseKey, NatMapping> _discoveryReverse = new();
    /// <summary>
    /// Plain HashSet of leased ports. It is touched only by TryAllocatePort and ReleasePort, and
    /// both run inside the _mutationGate lock.
    /// </summary>
    private readonly HashSet<NatPortLeaseKey> _leases = [];
    private readonly object _mutationGate = new();
    /// <summary>
    /// Bumped on every allocation, so each port search starts one step further along the range
    /// instead of always at PortStart.
    /// </summary>
    private int _nextPortOffset;

    /// <summary>
    /// Initializes the NAT table.
    /// </summary>
    public NatTable(NatTableOptions? options = null)
    {
        _options = options ?? new NatTableOptions();
        // The range must begin at 1024 or above and must not be inverted. PortEnd equal to
        // PortStart is allowed and gives a one-port range.
        if (_options.PortStart < 1024 || _options.PortEnd < _options.PortStart)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "NAT translated port range is invalid.");
        }
    }

    /// <summary>
    /// Gets active mapping count.
    /// </summary>
    public int Count => _byOriginal.Count;

    /// <summary>
    /// Gets the active mappings as an immutable snapshot for management reads.
    /// </summary>
    public IReadOnlyCollection<NatMapping> Mappings => _byOriginal.Values.ToArray();

    /// <summary>
    /// Adds or returns an existing mapping for one original flow.
    /// </summary>
    public bool TryGetOrCreate(
        NatMappingRequest request,
        DateTimeOffset now,
        out NatMapping? mapping,
        out string? error)
    {
        // Lock-free fast path: a flow that already has a mapping gets it back without any capacity
        // check.
        if (_byOriginal.TryGetValue(request.OriginalKey, out mapping))
        {
            error = null;
            return true;
        }

        lock (_mutationGate)
        {
            // Checked again under the lock, because another thread may have created the same flow
            // after the fast-path miss.
            if (_byOriginal.TryGetValue(request.OriginalKey, out mapping))
            {
                error = null;
                return true;
            }

            if (_byOriginal.Count >= _options.MaxMappingsTotal)
            {
                error = "nat.capacity.total";
                return false;
            }

            // Counts this session's mappings by scanning every key, so each creation costs time in
            // proportion to the whole table.
            if (_byOriginal.Keys.Count(key =>
                key.LogicalSessionId == request.OriginalKey.LogicalSessionId) >=
                _options.MaxMappingsPerSession)
            {
                error = "nat.capacity.session";
                return false;
            }

            if (!TryAllocatePort(request, out var port))
            {
                error = "nat.port.exhausted";
                return false;
            }

            mapping = new NatMapping(request, port, now);
            var reverseKey = BuildReverseKey(mapping);
            // If either index refuses the entry, both entries and the leased port are rolled back
            // and the call fails with no mapping returned.
            if (!_byOriginal.TryAdd(request.OriginalKey, mapping) ||
                !_byReverse.TryAdd(reverseKey, mapping))
            {
                _byOriginal.TryRemove(request.OriginalKey, out _);
                _byReverse.TryRemove(reverseKey, out _);
                ReleasePort(mapping);
                mapping = null;
                error = "nat.mapping.race";
                return false;
            }

            if (mapping.AllowMultipleResponders)
            {
                // The indexer is used here, so a later mapping with the same discovery key
                // replaces the earlier one in this index.
                _discoveryReverse[BuildDiscoveryReverseKey(mapping)] = mapping;
            }

            error = null;
            return true;
        }
    }

    /// <summary>
    /// Finds the mapping for one reply packet.
    /// </summary>
    public bool TryFindReverse(
        RawIpProtocol protocol,
        int lanInterfaceIndex,
        IPAddress translatedAddress,
        ushort translatedPortOrIdentifier,
        IPAddress remoteAddress,
        ushort remotePort,
        out NatMapping? mapping)
    {
        var key = new NatReverseKey(
            protocol,
            lanInterfaceIndex,
            translatedAddress,
            translatedPortOrIdentifier,
            remoteAddress,
            remotePort);
        // Exact match first. The fallback drops the remote address, so a reply from any host to a
        // discovery mapping is still found when protocol, interface, translated address and port,
        // and remote port all match.
        if (_byReverse.TryGetValue(key, out mapping))
        {
            return true;
        }

        var discoveryKey = new NatDiscoveryReverseKey(
            protocol,
            lanInterfaceIndex,
            translatedAddress,
            translatedPortOrIdentifier,
            remotePort);
        return _discoveryReverse.TryGetValue(discoveryKey, out mapping);
    }

    /// <summary>
    /// Removes one mapping.
    /// </summary>
    public bool Remove(NatMapping mapping, NatMappingRemovalReason reason)
    {
        lock (_mutationGate)
        {
            // Removal from the original index decides ownership. A second Remove of the same
            // mapping returns false and does not release the port twice.
            if (!_byOriginal.TryRemove(mapping.OriginalKey, out _))
            {
                return false;
            }

            _byReverse.TryRemove(BuildReverseKey(mapping), out _);
            if (mapping.AllowMultipleResponders)
            {
                _discoveryReverse.TryRemove(BuildDiscoveryReverseKey(mapping), out _);
            }

            ReleasePort(mapping);
            mapping.MarkRemoved(reason);
            return true;
        }
    }

    /// <summary>
    /// Removes every mapping owned by a logical session.
    /// </summary>
    public int RemoveSession(
        Guid logicalSessionId,
        NatMappingRemovalReason reason = NatMappingRemovalReason.SessionEnded) =>
        _byOriginal.Values
            .Where(mapping => mapping.OriginalKey.LogicalSessionId == logicalSessionId)
            .ToArray()
            .Count(mapping => Remove(mapping, reason));

    /// <summary>
    /// Removes protocol-idle or terminal mappings.
    /// </summary>
    public int SweepExpired(DateTimeOffset now) =>
        _byOriginal.Values
            .Select(mapping => new { Mapping = mapping, Reason = ExpirationReason(mapping, now) })
            .Where(item => item.Reason != NatMappingRemovalReason.None)
            .ToArray()
            .Count(item => Remove(item.Mapping, item.Reason));

    /// <summary>
    /// Reset and Closed TCP mappings expire at once, whatever their idle time. Finishing uses its
    /// shorter timeout, and any other TCP state falls through to the established timeout. For
    /// example, a UDP mapping idle for 4 minutes under the 3-minute default returns UdpIdleTimeout.
    /// Protocols not listed never expire here.
    /// </summary>
    private NatMappingRemovalReason ExpirationReason(NatMapping mapping, DateTimeOffset now)
    {
        var idle = now - mapping.LastActivityUtc;
        return mapping.OriginalKey.Protocol switch
        {
            RawIpProtocol.Tcp when mapping.TcpState == NatTcpState.Reset =>
                NatMappingRemovalReason.TcpReset,
            RawIpProtocol.Tcp when mapping.TcpState == NatTcpState.Closed =>
                NatMappingRemovalReason.TcpFinished,
            RawIpProtocol.Tcp when
                mapping.TcpState == NatTcpState.Finishing &&
                idle >= _options.EffectiveTcpFinishingIdleTimeout =>
                NatMappingRemovalReason.TcpFinished,
            RawIpProtocol.Tcp when
                idle >= _options.EffectiveTcpEstablishedIdleTimeout =>
                NatMappingRemovalReason.TcpIdleTimeout,
            RawIpProtocol.Udp when
                idle >= _options.EffectiveUdpIdleTimeout =>
                NatMappingRemovalReason.UdpIdleTimeout,
            RawIpProtocol.Icmp when
                idle >= _options.EffectiveIcmpIdleTimeout =>
                NatMappingRemovalReason.IcmpIdleTimeout,
            _ => NatMappingRemovalReason.None,
        };
    }

    private bool TryAllocatePort(NatMappingRequest request, out ushort port)
    {
        var size = _options.PortEnd - _options.PortStart + 1;
        // The cast to uint keeps the offset non-negative after the counter wraps. With the
        // defaults of 40000 to 59999, size is 20000; a counter of 20001 gives start 1. The search
        // then tries 40001, 40002 and so on, wrapping round so that 40000 is tried last.
        var start = (int)((uint)Interlocked.Increment(ref _nextPortOffset) % (uint)size);
        for (var attempt = 0; attempt < size; attempt++)
        {
            port = (ushort)(_options.PortStart + ((start + attempt) % size));
            // Leases are keyed by protocol, interface index and address, so the same port number
            // can be held at once by TCP and UDP, or on two interfaces.
            var key = new NatPortLeaseKey(
                request.OriginalKey.Protocol,
                request.LanInterface.Index,
                request.LanInterface.Address,
                port);
            if (_leases.Add(key))
            {
                return true;
            }
        }

        // Every port in the range is already leased for this protocol and interface.
        port = 0;
        return false;
    }

    private void ReleasePort(NatMapping mapping)
    {
        _leases.Remove(new NatPortLeaseKey(
            mapping.OriginalKey.Protocol,
            mapping.LanInterface.Index,
            mapping.LanInterface.Address,
            mapping.TranslatedPortOrIdentifier));
    }

    /// <summary>
    /// Pairs the translated side with the original destination, which is how a reply's remote
    /// address and port appear to TryFindReverse.
    /// </summary>
    private static NatReverseKey BuildReverseKey(NatMapping mapping) => new(
        mapping.OriginalKey.Protocol,
        mapping.LanInterface.Index,
        mapping.LanInterface.Address,
        mapping.TranslatedPortOrIdentifier,
        mapping.OriginalKey.DestinationAddress,
        mapping.OriginalKey.DestinationPort);

    private static NatDiscoveryReverseKey BuildDiscoveryReverseKey(NatMapping mapping) => new(
        mapping.OriginalKey.Protocol,
        mapping.LanInterface.Index,
        mapping.LanInterface.Address,
        mapping.TranslatedPortOrIdentifier,
        mapping.OriginalKey.DestinationPort);
}
