namespace PelroTro.Protocol.Overlay;

public enum OverlayPacketDirection
{
    MasterToGateway,
    GatewayToMaster,

    /// <summary>Пакет идёт от Engineer через Client к оборудованию в LAN.</summary>
    ClientToNetwork = MasterToGateway
}
