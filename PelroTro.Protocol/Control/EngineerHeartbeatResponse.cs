/*
 * Heartbeat reply with acceptance, user id and receipt time, plus optional session state, access
 * snapshot, permit and peer signal age in seconds.
 */
using PelroTro.Protocol.Sessions;

namespace PelroTro.Protocol.Control;

public sealed record EngineerHeartbeatResponse(
    bool Accepted,
    string UserId,
    DateTimeOffset ReceivedAtUtc,
    bool? CurrentSessionActive = null,
    string? CurrentSessionState = null,
    AccessSnapshotDto? Access = null,
    AccessPermitDto? AccessPermit = null,
    int? PeerSignalAgeSeconds = null);
