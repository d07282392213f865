/*
 * Tests the overlay tunnel from both ends. The areas covered are the binary batch codec for packet
 * envelopes, the master pump that filters what the engineer's adapter emits, and the gateway
 * handler that passes master packets to ICMP, TCP and UDP LAN handlers or writes them raw to an L3
 * adapter. The encrypted UDP data plane and the gateway worker that polls the control plane are
 * covered as well. Most tests build a gateway with CreateGateway over an in-memory transport,
 * queue MasterToGateway envelopes, let the gateway process them and read what it put in the
 * GatewayToMaster direction. Results that arrive asynchronously are awaited by polling with
 * Eventually.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
using PelroTro.Protocol.Overlay;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.DataPlane;
using PelroTro.Transport.Overlay;
using Xunit;

namespace PelroTro.Tests.Tunnel;

public sealed class OverlayTunnelTests
{
    /// <summary>
    /// Static, so every test in the class and every helper that builds envelopes uses the same
    /// session id.
    /// </summary>
    private static readonly Guid Session = Guid.NewGuid();
    private const string GatewayId = "gw-1";
    private static readonly IPAddress Engineer = IPAddress.Parse("10.77.0.2");
    private static readonly IPAddress Device = IPAddress.Parse("192.168.50.10");

    [Fact]
    public void BinaryCodecRoundTripsABatch()
    {
        var created = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);
        // The second envelope pushes the edges: a non-ASCII gateway id, the largest sequence
        // number and a 1500-byte payload, all of which must survive the round trip.
        var packets = new[]
        {
            new OverlayPacketEnvelope(Session, GatewayId, OverlayPacketDirection.MasterToGateway, 1, [1, 2, 3], created),
            new OverlayPacketEnvelope(Session, "шлюз", OverlayPacketDirection.GatewayToMaster, long.MaxValue, new byte[1500], created)
        };

        var decoded = OverlayBinaryCodec.DecodeBatch(OverlayBinaryCodec.EncodeBatch(packets));

        Assert.Equal(2, decoded.Count);
        for (var i = 0; i < packets.Length; i++)
        {
            // The header fields are compared as one tuple. The payload is checked on its own
            // because a byte array inside a tuple compares by reference.
            Assert.Equal(
                (packets[i].SessionId, packets[i].GatewayId, packets[i].Direction, packets[i].SequenceNumber, packets[i].CreatedAtUtc),
                (decoded[i].SessionId, decoded[i].GatewayId, decoded[i].Direction, decoded[i].SequenceNumber, decoded[i].CreatedAtUtc));
            Assert.Equal(packets[i].Payload, decoded[i].Payload);
        }
    }

    [Fact]
    public void BinaryCodecRefusesATruncatedFrame()
    {
        var first = new OverlayPacketEnvelope(Session, GatewayId, OverlayPacketDirection.MasterToGateway, 1, [1, 2, 3], DateTimeOffset.UtcNow);
        var bytes = OverlayBinaryCodec.EncodeBatch([first, first with { SequenceNumber = 2 }]);
        // The arithmetic treats the first 2 bytes as the batch prefix and the rest as two frames
        // of equal size. That holds because the frames differ only in sequence number. The slice
        // below keeps the prefix, the whole first frame and 50 bytes of the second.
        var oneFrameLength = (bytes.Length - 2) / 2;

        // The second frame is cut inside its fixed fields: only the complete first frame is decoded.
        var decoded = OverlayBinaryCodec.DecodeBatch(bytes[..(2 + oneFrameLength + 50)]);

        Assert.Equal(1, Assert.Single(decoded).SequenceNumber);
        // A one-byte input decodes to an empty list rather than throwing.
        Assert.Empty(OverlayBinaryCodec.DecodeBatch([0]));
    }

    [Fact]
    public async Task PingCrossesEngineerGatewayLanHandlerAndBack()
    {
        var transport = new InMemoryPacketTunnelTransport();
        var engineerAdapter = new FakeAdapter();
        var pinger = new FakePinger();
        // The gateway has its own adapter, separate from the engineer's, and runs in packet-bridge
        // mode, where the ICMP handler answers by pinging through FakePinger.
        var gateway = CreateGateway(transport, pinger, OverlayGatewayMode.PacketBridge, new FakeAdapter());
        var request = EchoRequest(Engineer, Device, [0xAB, 0xCD]);
        // Outgoing plays the packets that the engineer's system sends into the adapter.
        engineerAdapter.Outgoing.Enqueue(request);

        // Moves the one queued packet from the engineer adapter into the transport as sequence 1.
        await new OverlayPacketOrchestrator(engineerAdapter, transport)
            .PumpOnePacketAsync(Session, GatewayId, OverlayPacketDirection.MasterToGateway, 1);
        // The gateway reports how many master packets it took, here the single request.
        Assert.Equal(1, await gateway.ProcessMasterPacketsAsync(Session, GatewayId));
        var replies = await transport.ReceiveAsync(Session, GatewayId, OverlayPacketDirection.GatewayToMaster);

        // The device was reached through the pinger. The reply below is an echo reply addressed
        // from Device back to Engineer.
        Assert.Equal(Device, Assert.Single(pinger.Targets));
        var reply = Assert.Single(replies).Payload;
        Assert.True(IpPacketInspector.TryReadIcmpEcho(reply, out var echo));
        Assert.False(echo.IsRequest);
        Assert.Equal(Device, echo.Source);
        Assert.Equal(Engineer, echo.Destination);
    }

    [Fact]
    public async Task GatewayRefusesPacketsOutsideThePublishedSubnet()
    {
        var transport = new InMemoryPacketTunnelTransport();
        var pinger = new FakePinger();
        var lanAdapter = new FakeAdapter();
        // Transparent L3 mode writes accepted packets to the LAN adapter instead of answering
        // through the handlers.
        var gateway = CreateGateway(transport, pinger, OverlayGatewayMode.TransparentL3, lanAdapter);
        await transport.SendBatchAsync(
        [
            Envelope(EchoRequest(Engineer, IPAddress.Parse("172.16.0.5"), [1])),
            Envelope(EchoRequest(Engineer, Device, [2]))
        ]);

        // Both packets count as processed, the refused one included.
        Assert.Equal(2, await gateway.ProcessMasterPacketsAsync(Session, GatewayId));

        // Transparent L3 writes only the in-policy packet to the LAN adapter.
        var written = Assert.Single(lanAdapter.Written);
        Assert.True(IpPacketInspector.TryReadIpv4(written, out var info));
        Assert.Equal(Device, info.Destination);
        // In this mode ICMP goes out as a raw packet, so the pinger is never used.
        Assert.Empty(pinger.Targets);
    }

    [Fact]
    public async Task MasterPumpSendsOnlyRoutedPacketsAndWritesRepliesToTheAdapter()
    {
        var transport = new InMemoryPacketTunnelTransport();
        var adapter = new FakeAdapter();
        var diagnostics = new OverlayDiagnostics();
        var pump = new MasterOverlayPacketPump(adapter, transport, diagnostics,
            Options.Create(new OverlayTransportOptions()), NullLogger<MasterOverlayPacketPump>.Instance);
        adapter.Outgoing.Enqueue(EchoRequest(Engineer, IPAddress.Parse("172.16.0.5"), [1]));
        adapter.Outgoing.Enqueue(EchoRequest(Engineer, Device, [2]));

        await pump.StartAsync(Session, GatewayId, ["192.168.50.0/24"], allowBroadcast: false, allowMulticast: false);
        // Waits for the pump's background loop. Only the routed packet should arrive.
        var sent = await Eventually(() => transport.ReceiveAsync(Session, GatewayId, OverlayPacketDirection.MasterToGateway));
        // Answers the sent request from the gateway side, so the pump has a reply to write back
        // into the adapter.
        await transport.SendAsync(Envelope(IpPacketInspector.CreateIcmpEchoReply(sent[0].Payload), OverlayPacketDirection.GatewayToMaster));
        await Eventually(() => Task.FromResult<IReadOnlyList<byte[]>>(adapter.Written.ToArray()));
        await pump.StopAsync();

        Assert.True(IpPacketInspector.TryReadIpv4(Assert.Single(sent).Payload, out var info));
        Assert.Equal(Device, info.Destination);
        Assert.Single(adapter.Written);
        // The off-route packet is the one counted as filtered.
        Assert.Equal(1, diagnostics.Snapshot.MasterFilteredPackets);
        // The status text the pump reports once StopAsync has finished.
        Assert.Equal("остановлен", pump.Status);
    }

    [Fact]
    public async Task UdpDataPlaneCarriesPacketsBothWaysThroughALoopbackRelay()
    {
        using var relay = new LoopbackRelay();
        // One fresh 32-byte key per direction. The gateway context below takes the same two keys
        // in the opposite order, so what one side seals the other can open.
        var engineerToGateway = RandomNumberGenerator.GetBytes(32);
        var gatewayToEngineer = RandomNumberGenerator.GetBytes(32);
        var options = Options.Create(new UdpDataPlaneOptions { KeepAliveSeconds = 1, EndpointRegistrationSeconds = 1 });
        await using var engineer = new UdpDataPlaneTransport(options, NullLogger<UdpDataPlaneTransport>.Instance);
        await using var gateway = new UdpDataPlaneTransport(options, NullLogger<UdpDataPlaneTransport>.Instance);
        await engineer.StartAsync(new UdpDataPlaneSessionContext(Session, 3, relay.Endpoint, UdpEndpointRole.Engineer, engineerToGateway, gatewayToEngineer));
        // The engineer must reach the relay first, because LoopbackRelay takes its first sender as
        // the engineer. The gateway is started only after that.
        await relay.FirstRegistered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await gateway.StartAsync(new UdpDataPlaneSessionContext(Session, 3, relay.Endpoint, UdpEndpointRole.Client, gatewayToEngineer, engineerToGateway));
        await relay.BothRegistered.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A UDP packet with a 3000-byte random payload, which must arrive byte for byte.
        var large = IpPacketInspector.CreateUdpPacket(Engineer, Device, 5000, 502, RandomNumberGenerator.GetBytes(3000));
        Assert.True(await engineer.SendIpv4Async(large));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal(large, await gateway.ReceiveIpv4Async(timeout.Token));

        var reply = EchoRequest(Device, Engineer, [7]);
        // The reply travels the other way, with NetworkCritical priority.
        Assert.True(await gateway.SendIpv4Async(reply, UdpSendPriority.NetworkCritical));
        Assert.Equal(reply, await engineer.ReceiveIpv4Async(timeout.Token));

        // A datagram replayed by the path is refused; one sealed with a foreign key fails authentication.
        relay.ReplayLastToEngineer();
        // This datagram is sealed with a new random key that neither side holds.
        relay.SendToEngineer(UdpDataPlaneCodec.Seal(RandomNumberGenerator.GetBytes(32),
            new(PelroTro.Protocol.DataPlane.UdpDataPlanePacketType.DataPacket, PelroTro.Protocol.DataPlane.UdpDataPlaneFlags.UnreliablePayload,
                Session, 3, 999, 0, 0, 0, 1, 1), [1]));
        // Eventually needs a list, so the stats check becomes one element when both drop counters
        // are above zero and an empty list otherwise. After 10 seconds without both, the empty
        // list fails NotEmpty.
        Assert.NotEmpty(await Eventually(() => Task.FromResult<IReadOnlyList<long>>(
            engineer.GetStats() is { ReplayDrops: > 0, AuthenticationDrops: > 0 } ? [1] : [])));
    }

    [Fact]
    public async Task TcpBridgeCarriesBytesToALanSocketAndRetransmitsUnacknowledgedData()
    {
        // Port 0 lets the system pick a free port, which is read back below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        // Stands for the LAN service. It reads exactly the 5 request bytes and answers with 5
        // bytes. It then waits on one more read, which returns 0 once the bridge closes its side
        // after the FIN.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var received = new byte[5];
            await client.GetStream().ReadExactlyAsync(received);
            await client.GetStream().WriteAsync("world"u8.ToArray());
            return (received, await client.GetStream().ReadAsync(new byte[1]));
        });
        var diagnostics = new OverlayDiagnostics();
        var bridge = new TcpGatewayLanPacketHandler(new RoutePolicyEvaluator(),
            new GatewayRuntimeConfiguration(Options.Create(new GatewayOptions { PublishedSubnet = "127.0.0.0/8" })),
            diagnostics, NullLogger<TcpGatewayLanPacketHandler>.Instance);
        // Every segment goes from Engineer port 40000 to the listener, so all of them belong to
        // one flow.
        byte[] Segment(uint seq, uint ack, byte flags, byte[]? data = null) =>
            IpPacketInspector.CreateTcpPacket(Engineer, IPAddress.Loopback, 40000, port, seq, ack, flags, data);
        // Asserts that the bridge answered with exactly one TCP segment and returns it parsed.
        async Task<TcpSegmentInfo> Single(Task<GatewayLanPacketResult> result)
        {
            Assert.True(IpPacketInspector.TryReadTcpSegment(Assert.Single((await result).Responses), out var segment));
            return segment;
        }

        // A SYN with sequence 1000 is answered with a SYN-ACK acknowledging 1001.
        var synAck = await Single(bridge.TryHandleAsync(Segment(1000, 0, IpPacketInspector.TcpFlagSyn), Session));
        Assert.True(synAck is { IsSyn: true, IsAck: true, AcknowledgementNumber: 1001 });
        // Five bytes at sequence 1001 are acknowledged up to 1006, that is 1001 plus 5.
        var ack = await Single(bridge.TryHandleAsync(Segment(1001, synAck.SequenceNumber + 1, IpPacketInspector.TcpFlagAck, "hello"u8.ToArray()), Session));
        Assert.Equal(1006u, ack.AcknowledgementNumber);
        // The LAN answer arrives later, through the pending responses, not in the reply to the
        // data segment.
        var lan = await Eventually(() => bridge.DrainPendingResponsesAsync(Session));
        Assert.True(IpPacketInspector.TryReadTcpSegment(Assert.Single(lan), out var data));
        Assert.Equal("world"u8.ToArray(), data.Payload);
        // The answer is left unacknowledged long enough for the bridge to send it again with the
        // same sequence number and bytes.
        await Task.Delay(450);
        Assert.True(IpPacketInspector.TryReadTcpSegment(Assert.Single(await bridge.DrainPendingResponsesAsync(Session)), out var again));
        Assert.Equal(data.SequenceNumber, again.SequenceNumber);
        Assert.Equal(data.Payload, again.Payload);
        // The FIN acknowledges the 5 bytes of the answer. The FIN takes one sequence number, so
        // the bridge acknowledges 1007.
        var finAck = await Single(bridge.TryHandleAsync(Segment(1006, data.SequenceNumber + 5, IpPacketInspector.TcpFlagAck | IpPacketInspector.TcpFlagFin), Session));
        Assert.Equal(1007u, finAck.AcknowledgementNumber);

        var (request, afterFin) = await server.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("hello"u8.ToArray(), request);
        // Zero from the server's last read means the bridge closed the LAN socket after the FIN.
        Assert.Equal(0, afterFin);
        // Exactly one retransmission was counted: the one drained after the delay.
        Assert.Equal(1, diagnostics.Snapshot.TcpRetransmits);
        // A segment of a flow the bridge never opened is answered with RST.
        var stray = IpPacketInspector.CreateTcpPacket(Engineer, IPAddress.Loopback, 40001, port, 5, 5, IpPacketInspector.TcpFlagAck, [1]);
        Assert.True((await Single(bridge.TryHandleAsync(stray, Session))).IsRst);
        listener.Stop();
    }

    [Fact]
    public async Task GatewayWorkerStartsTheSessionLoopsOnceAPendingPermitStartsWorking()
    {
        // Read by the server callback on another thread, hence the Volatile reads and writes.
        var working = false;
        var gatewayId = PelroTro.Tests.Join.GatewayWorkerTests.GatewayId;
        // Only the sessions query for this gateway gets a body; every other path gets 404.
        using var server = new LocalHttpServer(request => request.PathAndQuery == "/api/gateway/sessions?gatewayId=" + gatewayId
            ? new(200, GatewaySessions(gatewayId, Volatile.Read(ref working)))
            : new(404));
        var transport = new InMemoryPacketTunnelTransport();
        var pinger = new FakePinger();
        // The request is queued before the worker starts, so it waits until the worker runs the
        // session loops.
        await transport.SendAsync(new OverlayPacketEnvelope(Session, gatewayId, OverlayPacketDirection.MasterToGateway, 1, EchoRequest(Engineer, Device, [1]), DateTimeOffset.UtcNow));
        // Access levels are turned on, so the permit's working state governs the session.
        using var worker = Worker(server, CreateGateway(transport, pinger, OverlayGatewayMode.PacketBridge, new FakeAdapter()), OverlayGatewayMode.PacketBridge,
            new PelroTro.Transport.Sessions.GatewayAccessPermitStore(Options.Create(new AccessLevelOptions { Enabled = true })));

        await worker.StartAsync(default);
        // Waits for the first poll, then lets the worker keep polling for a while with a permit
        // that is not yet working.
        await PelroTro.Tests.Join.GatewayWorkerTests.Until(() => server.Requests.Count > 0);
        await Task.Delay(500);
        // Every later poll sees a working permit.
        Volatile.Write(ref working, true);
        // Waits for the ping, which the worker reaches by processing the queued request.
        await PelroTro.Tests.Join.GatewayWorkerTests.Until(() => !pinger.Targets.IsEmpty);
        await worker.StopAsync(default);

        Assert.Equal(Device, Assert.Single(pinger.Targets));
    }

    [Fact]
    public async Task UdpBridgeAnswersADirectedBroadcastFromTheRespondingHost()
    {
        // The device binds to all addresses, so a datagram sent to the loopback broadcast address
        // can reach it.
        var (device, port, echo) = UdpEchoDevice(IPAddress.Any);
        using var _ = device;
        using var bridge = new UdpGatewayLanPacketHandler(new RoutePolicyEvaluator(),
            new GatewayRuntimeConfiguration(Options.Create(new GatewayOptions { PublishedSubnet = "127.0.0.0/8", AllowBroadcastTraffic = true })),
            Options.Create(new OverlayTransportOptions()), NullLogger<UdpGatewayLanPacketHandler>.Instance);

        await bridge.TryHandleAsync(IpPacketInspector.CreateUdpPacket(Engineer, IPAddress.Parse("127.255.255.255"), 5000, port, [1, 2]), Session);
        await echo.WaitAsync(TimeSpan.FromSeconds(10));
        var reply = await Eventually(() => bridge.DrainPendingResponsesAsync(Session));

        Assert.True(IpPacketInspector.TryReadUdpDatagram(Assert.Single(reply), out var datagram));
        // The reply names the host that answered, loopback, as its source rather than the
        // broadcast address, and goes back to the engineer's original port.
        Assert.Equal((IPAddress.Loopback, port, Engineer, (ushort)5000), (datagram.Source, datagram.SourcePort, datagram.Destination, datagram.DestinationPort));
    }

    /// <summary>
    /// Serialises one active relay session for the gateway, with a permit that ends a minute from
    /// now. Only the last two permit arguments depend on working. Web defaults and the string enum
    /// converter give camel-case names and enum names as text.
    /// </summary>
    private static string GatewaySessions(string gatewayId, bool working)
    {
        var now = DateTimeOffset.UtcNow;
        var permit = new PelroTro.Protocol.Sessions.AccessPermitDto(1, Session.ToString("D"), "engineer-1", gatewayId, now, now.AddMinutes(1), null, 0, [], "Plus", working ? 2 : 1, working);
        return System.Text.Json.JsonSerializer.Serialize(
            new[] { new PelroTro.Protocol.Sessions.GatewaySessionDto(Session, "site-1", PelroTro.Core.Sessions.SessionState.Active, PelroTro.Core.Models.TransportMode.Relay, now, gatewayId, "engineer-1", AccessPermit: permit) },
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });
    }

    [Fact]
    public async Task GatewayWorkerFallsBackToPacketBridgeWhenTheL3AdapterCannotStart()
    {
        var (device, port, echo) = UdpEchoDevice(IPAddress.Loopback);
        using var _ = device;
        var gatewayId = PelroTro.Tests.Join.GatewayWorkerTests.GatewayId;
        // Every request is answered with a working permit, so nothing holds the worker back.
        using var server = new LocalHttpServer(_ => new(200, GatewaySessions(gatewayId, true)));
        var transport = new InMemoryPacketTunnelTransport();
        // Makes StartAsync throw, so the transparent L3 adapter can never start.
        var adapter = new FakeAdapter { StartFailure = "Wintun недоступен" };
        await transport.SendAsync(new OverlayPacketEnvelope(Session, gatewayId, OverlayPacketDirection.MasterToGateway, 1,
            IpPacketInspector.CreateUdpPacket(Engineer, IPAddress.Loopback, 5000, port, [1, 2]), DateTimeOffset.UtcNow));
        using var worker = Worker(server, CreateGateway(transport, new FakePinger(), OverlayGatewayMode.TransparentL3, adapter, "127.0.0.0/8"), OverlayGatewayMode.TransparentL3);

        await worker.StartAsync(default);
        var reply = await Eventually(() => transport.ReceiveAsync(Session, gatewayId, OverlayPacketDirection.GatewayToMaster));
        await worker.StopAsync(default);
        // The echo task finishes once the device has sent its one reply.
        await echo.WaitAsync(TimeSpan.FromSeconds(10));

        // Nothing was written to the failed adapter. The datagram was carried by the UDP bridge,
        // and the device's reply came back to the master.
        Assert.Empty(adapter.Written);
        Assert.True(IpPacketInspector.TryReadUdpDatagram(Assert.Single(reply).Payload, out var datagram));
        Assert.Equal((IPAddress.Loopback, port), (datagram.Source, datagram.SourcePort));
        Assert.Equal([1, 2], datagram.Payload);
    }

    [Fact]
    public async Task EndingOneGatewaySessionLeavesAnotherSessionsTcpFlowOpen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        var transport = new InMemoryPacketTunnelTransport();
        var gateway = CreateGateway(transport, new FakePinger(), OverlayGatewayMode.PacketBridge, new FakeAdapter(), "127.0.0.0/8");
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // Sends one segment under the given session, lets the gateway process it and returns the
        // single TCP segment the gateway answered with.
        async Task<TcpSegmentInfo> Exchange(Guid session, uint seq, uint ack, byte flags, byte[]? data = null)
        {
            await transport.SendAsync(new(session, GatewayId, OverlayPacketDirection.MasterToGateway, 1,
                IpPacketInspector.CreateTcpPacket(Engineer, IPAddress.Loopback, 40000, port, seq, ack, flags, data), DateTimeOffset.UtcNow));
            await gateway.ProcessMasterPacketsAsync(session, GatewayId);
            var replies = await transport.ReceiveAsync(session, GatewayId, OverlayPacketDirection.GatewayToMaster);
            Assert.True(IpPacketInspector.TryReadTcpSegment(Assert.Single(replies).Payload, out var segment));
            return segment;
        }

        // Both sessions open a flow with the same addresses and ports.
        var firstSynAck = await Exchange(first, 100, 0, IpPacketInspector.TcpFlagSyn);
        var secondSynAck = await Exchange(second, 100, 0, IpPacketInspector.TcpFlagSyn);
        // Closes only the first session on the gateway.
        await gateway.CloseSessionAsync(first, GatewayId, "session ended on server");

        // The second session's flow still takes data, while the first one's is answered with RST.
        Assert.False((await Exchange(second, 101, secondSynAck.SequenceNumber + 1, IpPacketInspector.TcpFlagAck, [1])).IsRst);
        Assert.True((await Exchange(first, 101, firstSynAck.SequenceNumber + 1, IpPacketInspector.TcpFlagAck, [1])).IsRst);
        listener.Stop();
    }

    [Fact]
    public async Task LanReplyCapturedInTransparentL3GoesToTheSessionThatOpenedTheFlow()
    {
        var transport = new InMemoryPacketTunnelTransport();
        var lanAdapter = new FakeAdapter();
        var gateway = CreateGateway(transport, new FakePinger(), OverlayGatewayMode.TransparentL3, lanAdapter);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // The SYN is opened under the second session.
        await transport.SendAsync(new(second, GatewayId, OverlayPacketDirection.MasterToGateway, 1,
            IpPacketInspector.CreateTcpPacket(Engineer, Device, 40001, 80, 100, 0, IpPacketInspector.TcpFlagSyn), DateTimeOffset.UtcNow));
        await gateway.ProcessMasterPacketsAsync(second, GatewayId);
        // The device's SYN-ACK acknowledges 101, the SYN's sequence 100 plus one.
        lanAdapter.Outgoing.Enqueue(IpPacketInspector.CreateTcpPacket(Device, Engineer, 80, 40001, 500, 101,
            IpPacketInspector.TcpFlagSyn | IpPacketInspector.TcpFlagAck));

        // The first session's LAN loop happens to read the reply from the shared adapter.
        Assert.True(await gateway.ForwardLanPacketAsync(first, GatewayId));

        // The reply lands in the second session's queue and none in the first's.
        Assert.Empty(await transport.ReceiveAsync(first, GatewayId, OverlayPacketDirection.GatewayToMaster));
        Assert.Single(await transport.ReceiveAsync(second, GatewayId, OverlayPacketDirection.GatewayToMaster));
    }

    /// <summary>
    /// Builds a worker whose control-plane client points at the local server. The permit store is
    /// passed as given, null when omitted.
    /// </summary>
    private static GatewayOverlayWorker Worker(LocalHttpServer server, GatewayOverlayPacketHandler gateway, OverlayGatewayMode mode,
        PelroTro.Transport.Sessions.GatewayAccessPermitStore? permits = null) => new(
        new PelroTro.Transport.ControlPlane.HttpControlPlaneClient(new HttpClient(), Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl })),
        new PelroTro.Tests.Join.GatewayWorkerTests.Identity(),
        gateway,
        new UdpSessionCredentialStore(),
        Options.Create(new OverlayTransportOptions { GatewayMode = mode }),
        Options.Create(new EngineerGatewayOptions { Enabled = true }),
        NullLogger<GatewayOverlayWorker>.Instance,
        permits);

    /// <summary>A LAN device that echoes one UDP datagram back to its sender.</summary>
    private static (UdpClient Device, ushort Port, Task Echo) UdpEchoDevice(IPAddress address)
    {
        var device = new UdpClient(new IPEndPoint(address, 0));
        // Answers one datagram to its sender and then ends. The caller owns the client and
        // disposes it.
        var echo = Task.Run(async () =>
        {
            var query = await device.ReceiveAsync();
            await device.SendAsync(query.Buffer, query.RemoteEndPoint);
        });
        return (device, (ushort)((IPEndPoint)device.Client.LocalEndPoint!).Port, echo);
    }

    /// <summary>
    /// One policy evaluator and one runtime configuration are shared by every part. The ICMP, TCP
    /// and UDP handlers are combined in that order, and the same adapter is given to both the
    /// pipeline and the handler. The TCP handler gets its own diagnostics object, which these tests
    /// cannot read.
    /// </summary>
    private static GatewayOverlayPacketHandler CreateGateway(IPacketTunnelTransport transport, IIcmpPingSender pinger, OverlayGatewayMode mode, IL3PacketAdapter adapter, string subnet = "192.168.50.0/24")
    {
        var runtime = new GatewayRuntimeConfiguration(Options.Create(new GatewayOptions { PublishedSubnet = subnet }));
        var overlay = Options.Create(new OverlayTransportOptions { GatewayMode = mode });
        var policy = new RoutePolicyEvaluator();
        var icmp = new IcmpGatewayLanPacketHandler(pinger, policy, runtime, overlay, NullLogger<IcmpGatewayLanPacketHandler>.Instance);
        var handlers = new CompositeGatewayLanPacketHandler(icmp,
            new TcpGatewayLanPacketHandler(policy, runtime, new OverlayDiagnostics(), NullLogger<TcpGatewayLanPacketHandler>.Instance),
            new UdpGatewayLanPacketHandler(policy, runtime, overlay, NullLogger<UdpGatewayLanPacketHandler>.Instance));
        var pipeline = new GatewayOverlayPacketPipeline(adapter, handlers, policy, runtime, overlay, NullLogger<GatewayOverlayPacketPipeline>.Instance);
        return new GatewayOverlayPacketHandler(transport, pipeline, adapter, handlers, runtime, NullLogger<GatewayOverlayPacketHandler>.Instance);
    }

    /// <summary>
    /// Builds a master-to-gateway envelope in the shared session unless another direction is given,
    /// always with sequence 1.
    /// </summary>
    private static OverlayPacketEnvelope Envelope(byte[] packet, OverlayPacketDirection direction = OverlayPacketDirection.MasterToGateway) =>
        new(Session, GatewayId, direction, 1, packet, DateTimeOffset.UtcNow);

    private static byte[] EchoRequest(IPAddress source, IPAddress destination, byte[] data)
    {
        // 20 bytes of IPv4 header and 8 of ICMP header come before the data, so data [0xAB, 0xCD]
        // gives a 30-byte packet.
        var packet = new byte[28 + data.Length];
        // IP version 4 with a five-word, 20-byte header.
        packet[0] = 0x45;
        // Only the low byte of the total length is set, so the packet must stay under 256 bytes.
        packet[3] = (byte)packet.Length;
        // Time to live 64.
        packet[8] = 64;
        // IPv4 carries the protocol number at offset 9.
        packet[9] = IpPacketInspector.IcmpProtocol;
        source.GetAddressBytes().CopyTo(packet, 12);
        destination.GetAddressBytes().CopyTo(packet, 16);
        // ICMP type 8, echo request.
        packet[20] = 8;
        // Sets the low byte of the ICMP identifier to 1.
        packet[25] = 1;
        data.CopyTo(packet, 28);
        return packet;
    }

    private static async Task<IReadOnlyList<T>> Eventually<T>(Func<Task<IReadOnlyList<T>>> probe)
    {
        // Polls every 20 ms until the probe returns something or 10 seconds pass. It then returns
        // the last result even if that is empty, leaving the caller's assertion to fail.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var result = await probe();
            if (result.Count > 0 || DateTime.UtcNow > deadline)
            {
                return result;
            }

            await Task.Delay(20);
        }
    }

    private sealed class FakeAdapter : IL3PacketAdapter
    {
        /// <summary>
        /// Packets the adapter hands to readers; Written below holds the packets sent into it.
        /// </summary>
        public ConcurrentQueue<byte[]> Outgoing { get; } = new();
        public ConcurrentQueue<byte[]> Written { get; } = new();

        public Task<PacketTunnelStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new PacketTunnelStatus(true, "test", ""));
        public Task ConfigureAsync(string adapterAddress, string publishedSubnet, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public string? StartFailure { get; init; }
        /// <summary>
        /// When StartFailure is set, the call throws before any Task exists.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken = default) =>
            StartFailure is null ? Task.CompletedTask : throw new InvalidOperationException(StartFailure);
        public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Returns null at once on an empty queue.
        /// </summary>
        public ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(Outgoing.TryDequeue(out var packet) ? packet : null);
        public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default)
        {
            Written.Enqueue(packet);
            return Task.CompletedTask;
        }
    }

    private sealed class FakePinger : IIcmpPingSender
    {
        public ConcurrentQueue<IPAddress> Targets { get; } = new();

        /// <summary>
        /// Records the target and reports success, with the request payload echoed back as the
        /// reply data.
        /// </summary>
        public Task<IcmpPingResult> SendEchoAsync(IPAddress target, byte[] payload, int timeoutMs, CancellationToken cancellationToken = default)
        {
            Targets.Enqueue(target);
            return Task.FromResult(new IcmpPingResult(true, payload, 1));
        }
    }

    /// <summary>Stands for the server's UDP relay: forwards each datagram to the other registered endpoint.</summary>
    private sealed class LoopbackRelay : IDisposable
    {
        /// <summary>
        /// Bound to loopback on a free port; Endpoint exposes it to the session contexts.
        /// </summary>
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The endpoints and the last datagram are set by the receive loop and read by the test's
        /// calls.
        /// </summary>
        private IPEndPoint? _engineer;
        private IPEndPoint? _gateway;
        private byte[]? _lastToEngineer;

        /// <summary>
        /// Starts the receive loop at once. The task is not kept, and the loop ends on Dispose.
        /// </summary>
        public LoopbackRelay() => _ = Task.Run(RunAsync);

        public IPEndPoint Endpoint => (IPEndPoint)_socket.Client.LocalEndPoint!;
        /// <summary>
        /// Continuations run asynchronously, so a test awaiting these does not resume inside the
        /// relay loop.
        /// </summary>
        public TaskCompletionSource FirstRegistered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource BothRegistered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Sends again the last datagram forwarded to the engineer, so at least one must have been
        /// forwarded.
        /// </summary>
        public void ReplayLastToEngineer() => SendToEngineer(_lastToEngineer!);
        public void SendToEngineer(byte[] datagram) => _socket.Send(datagram, datagram.Length, _engineer);

        private async Task RunAsync()
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    var received = await _socket.ReceiveAsync(_stop.Token);
                    // The first sender becomes the engineer.
                    _engineer ??= received.RemoteEndPoint;
                    FirstRegistered.TrySetResult();
                    // The first other sender becomes the gateway.
                    if (_gateway is null && !received.RemoteEndPoint.Equals(_engineer))
                    {
                        _gateway = received.RemoteEndPoint;
                        BothRegistered.TrySetResult();
                    }

                    // Datagrams from the engineer go to the gateway, and those from any other
                    // endpoint go to the engineer.
                    var target = received.RemoteEndPoint.Equals(_engineer) ? _gateway : _engineer;
                    // Until the gateway is known, the engineer's datagrams are dropped.
                    if (target is null)
                    {
                        continue;
                    }

                    if (target.Equals(_engineer))
                    {
                        // Kept for ReplayLastToEngineer.
                        _lastToEngineer = received.Buffer;
                    }

                    await _socket.SendAsync(received.Buffer, target, _stop.Token);
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
            {
            }
        }

        public void Dispose()
        {
            // Cancels the loop and closes the socket. The exceptions this raises in the loop are
            // caught there.
            _stop.Cancel();
            _socket.Dispose();
        }
    }
}
