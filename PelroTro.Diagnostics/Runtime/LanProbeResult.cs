using PelroTro.Protocol.Control;

namespace PelroTro.Diagnostics.Runtime;

/// <summary>Outcome of one LAN reachability probe, reported in the Gateway heartbeat.</summary>
public sealed record LanProbeResult(
    LanProbeStatus Status,
    string Target,
    DateTimeOffset CheckedAtUtc,
    long? LatencyMs = null,
    string? ErrorMessage = null);
