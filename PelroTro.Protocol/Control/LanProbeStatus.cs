namespace PelroTro.Protocol.Control;

public enum LanProbeStatus
{
    Unknown,
    NotRun,
    Healthy,
    Unhealthy
}
