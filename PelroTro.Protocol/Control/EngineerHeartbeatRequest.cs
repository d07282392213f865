/*
 * Carries an engineer device's status report: login, device identity, app version, capture time,
 * optional current session, metadata and session telemetry.
 */
using PelroTro.Protocol.Sessions;

namespace PelroTro.Protocol.Control;

public sealed record EngineerHeartbeatRequest(
    string Login,
    string DeviceId,
    string DisplayId,
    string DeviceName,
    string AppVersion,
    string Status,
    Guid? CurrentSessionId,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyDictionary<string, object?>? Metadata = null,
    SessionTelemetryRequest? SessionTelemetry = null);
