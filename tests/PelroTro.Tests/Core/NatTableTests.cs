using System.Net;
using PelroTro.Core.RawL3;
using PelroTro.Core.Routing;
using Xunit;

namespace PelroTro.Tests.Core;

public sealed class NatTableTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly LanInterfaceIdentity Lan = new(7, "lan", IPAddress.Parse("192.0.2.10"));
    private static readonly Guid Session = Guid.NewGuid();

    private static NatMappingRequest Flow(RawIpProtocol protocol, ushort sourcePort) => new(
        new NatOriginalKey(Session, protocol, IPAddress.Parse("198.51.100.2"), sourcePort, IPAddress.Parse("192.0.2.50"), 502),
        Lan);

    [Fact]
    public void Mapping_IsReusedAndFoundByItsReverseKey()
    {
        var table = new NatTable();
        Assert.True(table.TryGetOrCreate(Flow(RawIpProtocol.Tcp, 50000), Start, out var mapping, out _));
        Assert.True(table.TryGetOrCreate(Flow(RawIpProtocol.Tcp, 50000), Start, out var again, out _));
        Assert.Same(mapping, again);

        Assert.True(table.TryFindReverse(RawIpProtocol.Tcp, 7, Lan.Address, mapping!.TranslatedPortOrIdentifier,
            IPAddress.Parse("192.0.2.50"), 502, out var reverse));
        Assert.Same(mapping, reverse);
        Assert.False(table.TryFindReverse(RawIpProtocol.Tcp, 7, Lan.Address, mapping.TranslatedPortOrIdentifier,
            IPAddress.Parse("192.0.2.51"), 502, out _));
    }

    [Fact]
    public void PortRange_IsExhaustedAndFreedOnRemoval()
    {
        var table = new NatTable(new NatTableOptions(PortStart: 40000, PortEnd: 40001));
        Assert.True(table.TryGetOrCreate(Flow(RawIpProtocol.Udp, 1), Start, out var first, out _));
        Assert.True(table.TryGetOrCreate(Flow(RawIpProtocol.Udp, 2), Start, out _, out _));

        Assert.False(table.TryGetOrCreate(Flow(RawIpProtocol.Udp, 3), Start, out _, out var error));
        Assert.Equal("nat.port.exhausted", error);

        Assert.True(table.Remove(first!, NatMappingRemovalReason.SessionEnded));
        Assert.True(table.TryGetOrCreate(Flow(RawIpProtocol.Udp, 3), Start, out _, out _));
    }

    [Fact]
    public void Sweep_RemovesClosedTcpAndIdleUdpOnly()
    {
        var table = new NatTable(new NatTableOptions(UdpIdleTimeout: TimeSpan.FromSeconds(30)));
        table.TryGetOrCreate(Flow(RawIpProtocol.Tcp, 1), Start, out var closed, out _);
        table.TryGetOrCreate(Flow(RawIpProtocol.Tcp, 2), Start, out var open, out _);
        table.TryGetOrCreate(Flow(RawIpProtocol.Udp, 3), Start, out var udp, out _);

        closed!.Observe(NatPacketDirection.EngineerToLan, 60, IpPacketInspector.TcpFlagSyn, Start);
        closed.Observe(NatPacketDirection.LanToEngineer, 60, IpPacketInspector.TcpFlagSyn | IpPacketInspector.TcpFlagAck, Start);
        Assert.Equal(NatTcpState.Established, closed.TcpState);
        closed.Observe(NatPacketDirection.EngineerToLan, 60, IpPacketInspector.TcpFlagFin | IpPacketInspector.TcpFlagAck, Start);
        Assert.Equal(NatTcpState.Finishing, closed.TcpState);
        closed.Observe(NatPacketDirection.LanToEngineer, 60, IpPacketInspector.TcpFlagFin | IpPacketInspector.TcpFlagAck, Start);
        Assert.Equal(NatTcpState.Closed, closed.TcpState);
        open!.Observe(NatPacketDirection.EngineerToLan, 60, IpPacketInspector.TcpFlagSyn, Start);

        Assert.Equal(1, table.SweepExpired(Start.AddSeconds(10)));
        Assert.Equal(NatMappingRemovalReason.TcpFinished, closed.RemovalReason);

        Assert.Equal(1, table.SweepExpired(Start.AddSeconds(31)));
        Assert.Equal(NatMappingRemovalReason.UdpIdleTimeout, udp!.RemovalReason);
        Assert.Same(open, Assert.Single(table.Mappings));
    }

    [Fact]
    public void Reset_IsExpiredAtOnce()
    {
        var table = new NatTable();
        table.TryGetOrCreate(Flow(RawIpProtocol.Tcp, 1), Start, out var mapping, out _);
        mapping!.Observe(NatPacketDirection.LanToEngineer, 40, IpPacketInspector.TcpFlagRst, Start);

        Assert.Equal(1, table.SweepExpired(Start));
        Assert.Equal(NatMappingRemovalReason.TcpReset, mapping.RemovalReason);
    }
}
