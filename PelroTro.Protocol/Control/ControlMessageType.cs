namespace PelroTro.Protocol.Control;

public enum ControlMessageType
{
    RegisterMaster,
    RegisterGateway,
    Heartbeat
}
