/*
 * Translates packets between the Engineer side and a LAN interface through a NAT table, rewriting
 * the caller's array in place. Outbound packets get or create a mapping keyed by session and flow,
 * then take the LAN interface address and the translated port. Inbound packets are matched back to
 * a mapping and get the original source restored as their destination. Both directions record the
 * packet on the mapping and report failures as short error codes.
 */
using System;

namespace PelroTro.Core.RawL3;

public sealed class RawL3PacketTranslator
{
    private readonly NatTable _natTable;

    public RawL3PacketTranslator(NatTable natTable)
    {
        _natTable = natTable;
    }

    public bool TryTranslateEngineerToLan(
        byte[] packet,
        Guid logicalSessionId,
        LanInterfaceIdentity lanInterface,
        bool allowMultipleResponders,
        DateTimeOffset now,
        out NatMapping? mapping,
        out string? error)
    {
        mapping = null;
        if (!RawIpv4Packet.TryParse(packet, out var view, out var parseError))
        {
            error = $"packet.parse.{parseError}";
            return false;
        }

        // The key pairs the logical session with the original flow. For ICMP the destination port
        // is 0 and the source slot holds the echo identifier.
        var key = new NatOriginalKey(
            logicalSessionId,
            view.Protocol,
            view.SourceAddress,
            view.SourcePortOrIdentifier,
            view.DestinationAddress,
            view.DestinationPort);
        if (!_natTable.TryGetOrCreate(new NatMappingRequest(key, lanInterface, allowMultipleResponders), now, out mapping, out error)
            || mapping is null)
        {
            return false;
        }

        // The mapping supplies both the new source address and the port or identifier, which is
        // what the reverse lookup later matches on.
        if (!RawIpv4Packet.RewriteSource(
            packet,
            view,
            mapping.LanInterface.Address,
            mapping.TranslatedPortOrIdentifier))
        {
            error = "packet.rewrite.source";
            return false;
        }

        // The packet is counted only after a successful rewrite; on a rewrite failure the mapping
        // is still returned through the out parameter.
        mapping.Observe(NatPacketDirection.EngineerToLan, view.TotalLength, view.TcpFlags, now);
        error = null;
        return true;
    }

    public bool TryTranslateLanToEngineer(
        byte[] packet,
        int lanInterfaceIndex,
        DateTimeOffset now,
        out NatMapping? mapping,
        out string? error)
    {
        mapping = null;
        if (!RawIpv4Packet.TryParse(packet, out var view, out var parseError))
        {
            error = $"packet.parse.{parseError}";
            return false;
        }

        // An ICMP reply carries the identifier in the field TryParse reports as the source, and
        // has no remote port, so 0 is passed. For TCP/UDP the reply's destination port is the
        // translated port and its source port is the remote's.
        var reverseKnownPort = view.Protocol == RawIpProtocol.Icmp ? view.SourcePortOrIdentifier : view.DestinationPort;
        var reverseRemotePort = view.Protocol == RawIpProtocol.Icmp ? (ushort)0 : view.SourcePortOrIdentifier;
        if (!_natTable.TryFindReverse(
                view.Protocol,
                lanInterfaceIndex,
                view.DestinationAddress,
                reverseKnownPort,
                view.SourceAddress,
                reverseRemotePort,
                out mapping) || mapping is null)
        {
            error = "nat.reverse.miss";
            return false;
        }

        // Restores the address and the port or identifier that the Engineer-side sender originally
        // used.
        if (!RawIpv4Packet.RewriteDestination(
            packet,
            view,
            mapping.OriginalKey.SourceAddress,
            mapping.OriginalKey.SourcePortOrIdentifier))
        {
            error = "packet.rewrite.destination";
            return false;
        }

        mapping.Observe(NatPacketDirection.LanToEngineer, view.TotalLength, view.TcpFlags, now);
        error = null;
        return true;
    }

}
