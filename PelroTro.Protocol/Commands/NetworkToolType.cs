namespace PelroTro.Protocol.Commands;

/// <summary>Which network tool a <see cref="NetworkToolsRequest"/> runs; Probe is the Operation-driven ping/tcp/discovery.</summary>
public enum NetworkToolType
{
    Probe = 0,
    Tracert,
    Pathping,
    BackgroundMonitor
}
