using System.Buffers.Binary;
using System.Net;
using PelroTro.Core.RawL3;
using PelroTro.Core.Routing;
using Xunit;

namespace PelroTro.Tests.Core;

public sealed class RawL3PacketTests
{
    private static readonly IPAddress Engineer = IPAddress.Parse("198.51.100.2");
    private static readonly IPAddress Device = IPAddress.Parse("192.0.2.50");
    private static readonly LanInterfaceIdentity Lan = new(3, "lan", IPAddress.Parse("192.0.2.10"));

    public static TheoryData<byte[], RawPacketParseError> Malformed()
    {
        var udp = IpPacketInspector.CreateUdpPacket(Engineer, Device, 5000, 502, [1, 2, 3]);
        var ipv6 = (byte[])udp.Clone(); ipv6[0] = 0x65;
        var fragment = (byte[])udp.Clone(); fragment[6] = 0x20;
        var gre = (byte[])udp.Clone(); gre[9] = 47;
        var longTotal = (byte[])udp.Clone(); BinaryPrimitives.WriteUInt16BigEndian(longTotal.AsSpan(2), 200);
        var badUdpLength = (byte[])udp.Clone(); BinaryPrimitives.WriteUInt16BigEndian(badUdpLength.AsSpan(24), 4);
        return new()
        {
            { udp[..19], RawPacketParseError.TooShort },
            { ipv6, RawPacketParseError.NotIpv4 },
            { longTotal, RawPacketParseError.InvalidTotalLength },
            { fragment, RawPacketParseError.FragmentedIpv4NotSupported },
            { gre, RawPacketParseError.UnsupportedProtocol },
            { badUdpLength, RawPacketParseError.InvalidTransportHeader },
        };
    }

    [Theory]
    [MemberData(nameof(Malformed))]
    public void MalformedPacket_IsRefusedWithItsError(byte[] packet, RawPacketParseError expected)
    {
        Assert.False(RawIpv4Packet.TryParse(packet, out _, out var error));
        Assert.Equal(expected, error);

        var translator = new RawL3PacketTranslator(new NatTable());
        Assert.False(translator.TryTranslateEngineerToLan(packet, Guid.NewGuid(), Lan, false, DateTimeOffset.UtcNow, out _, out var message));
        Assert.Equal($"packet.parse.{expected}", message);
    }

    [Fact]
    public void UdpPacket_IsTranslatedBothWaysWithValidChecksums()
    {
        var translator = new RawL3PacketTranslator(new NatTable());
        var request = IpPacketInspector.CreateUdpPacket(Engineer, Device, 5000, 502, [1, 2, 3]);

        Assert.True(translator.TryTranslateEngineerToLan(request, Guid.NewGuid(), Lan, false, DateTimeOffset.UtcNow, out var mapping, out _));
        Assert.True(IpPacketInspector.TryReadUdpDatagram(request, out var outbound));
        Assert.Equal(Lan.Address, outbound.Source);
        Assert.Equal(mapping!.TranslatedPortOrIdentifier, outbound.SourcePort);
        AssertChecksumsValid(request);

        var reply = IpPacketInspector.CreateUdpPacket(Device, Lan.Address, 502, outbound.SourcePort, [9]);
        Assert.True(translator.TryTranslateLanToEngineer(reply, Lan.Index, DateTimeOffset.UtcNow, out var back, out _));
        Assert.Same(mapping, back);
        Assert.True(IpPacketInspector.TryReadUdpDatagram(reply, out var inbound));
        Assert.Equal(Engineer, inbound.Destination);
        Assert.Equal(5000, inbound.DestinationPort);
        AssertChecksumsValid(reply);

        var stray = IpPacketInspector.CreateUdpPacket(Device, Lan.Address, 502, (ushort)(outbound.SourcePort + 1), [9]);
        Assert.False(translator.TryTranslateLanToEngineer(stray, Lan.Index, DateTimeOffset.UtcNow, out _, out var miss));
        Assert.Equal("nat.reverse.miss", miss);
    }

    private static void AssertChecksumsValid(byte[] packet)
    {
        Assert.True(InternetChecksum.IsValid(packet.AsSpan(0, 20)));
        Assert.Equal(0, InternetChecksum.ComputeTransport(packet.AsSpan(12, 4), packet.AsSpan(16, 4), 17, packet.AsSpan(20)));
    }
}
