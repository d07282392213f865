namespace PelroTro.Protocol.DataPlane;

/// <summary>Флаги заголовка UDP data plane v1; ровно один из флагов надёжности обязателен.</summary>
[Flags]
public enum UdpDataPlaneFlags : ushort
{
    None = 0,
    ReliablePayload = 1,
    UnreliablePayload = 2
}
