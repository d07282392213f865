/*
 * Small contracts for the gateway overlay: setting an access permit, binding a packet adapter to a
 * logical session and sending ICMP echoes, plus enums for the gateway mode, the batch protocol and
 * UDP discovery.
 */
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Overlay;

public interface IGatewayAccessPermitAdapter
{
    Task SetAccessPermitAsync(AccessPermitDto permit, CancellationToken cancellationToken = default);
}

public interface ISessionAwareL3PacketAdapter
{
    void SetLogicalSession(Guid sessionId);
}

public interface IIcmpPingSender
{
    Task<IcmpPingResult> SendEchoAsync(System.Net.IPAddress target, byte[] payload, int timeoutMs, CancellationToken cancellationToken = default);
}

public enum OverlayGatewayMode
{
    PacketBridge,
    TransparentL3
}

public enum OverlayProtocolMode
{
    JsonBatch,
    BinaryBatch,
    WebSocket
}

public enum UdpDiscoveryKind
{
    None,
    Broadcast,
    Multicast
}
