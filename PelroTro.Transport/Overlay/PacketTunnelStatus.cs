namespace PelroTro.Transport.Overlay;

public sealed record PacketTunnelStatus(
    bool IsAvailable,
    string Status,
    string Message);
