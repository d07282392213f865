namespace PelroTro.Protocol.Control;

public enum NodeRole
{
    Gateway
}
