namespace PelroTro.Core.ConnectionInfo;

public sealed record GatewayConnectionInfo(string GatewayId, string DisplayId);
