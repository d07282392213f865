namespace PelroTro.Protocol.Control;

/// <summary>Транспорт, который сервер сообщает для объекта в списке (SiteStatusDto).</summary>
public enum TransportMode
{
    Unknown,
    Direct,
    Relay,
    P2p,
    Udp
}
