namespace PelroTro.Protocol.Control;

public enum NodeConnectionStatus
{
    Offline,
    Online
}
