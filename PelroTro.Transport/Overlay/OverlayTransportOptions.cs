namespace PelroTro.Transport.Overlay;

public sealed class OverlayTransportOptions
{
    public const string SectionName = "OverlayTransport";

    public OverlayProtocolMode ProtocolMode { get; set; } = OverlayProtocolMode.WebSocket;
    public OverlayGatewayMode GatewayMode { get; set; } = OverlayGatewayMode.TransparentL3;
    public bool EnablePacketPump { get; set; } = true;
    public bool EnablePacketTraceLogging { get; set; }
    public bool EnableUdpDiscoveryRelay { get; set; } = true;
    public bool EnforceGatewayRoutePolicy { get; set; } = true;
    public int MaxPacketBytes { get; set; } = 2_048;
    public int ReceiveLimit { get; set; } = 256;
    public int LongPollTimeoutMs { get; set; } = 1_000;
    public int WebSocketKeepAliveSeconds { get; set; } = 15;
    public int IcmpProxyTimeoutMs { get; set; } = 1_000;
    public int CountersLogIntervalMs { get; set; } = 30_000;
    public int TransparentL3DiagnosticsLogIntervalSeconds { get; set; } = 60;
}
