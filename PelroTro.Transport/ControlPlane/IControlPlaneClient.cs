/*
 * Declares the control-plane API for gateway and engineer operations. It covers login, gateway
 * registration, gateway and engineer heartbeats, and listing sites and a gateway's sessions. It
 * also covers creating, disconnecting and closing sessions, sending session telemetry and events,
 * and a health check. Every call is asynchronous and takes an optional cancellation token.
 */
using PelroTro.Protocol.Control;
using PelroTro.Protocol.Auth;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.ControlPlane;

public interface IControlPlaneClient
{
    Task<LoginResponse> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default);

    Task<RegisterGatewayResponse> RegisterGatewayAsync(
        RegisterGatewayRequest request,
        CancellationToken cancellationToken = default);

    Task<HeartbeatResponse> SendHeartbeatAsync(
        HeartbeatRequest request,
        CancellationToken cancellationToken = default);

    Task<EngineerHeartbeatResponse> SendEngineerHeartbeatAsync(
        EngineerHeartbeatRequest request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SiteStatusDto>> GetSitesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GatewaySessionDto>> GetGatewaySessionsAsync(
        string gatewayId,
        CancellationToken cancellationToken = default);

    Task<CreateSessionResponse> CreateSessionAsync(
        CreateSessionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Implementers need only this method to end a session: CloseSessionAsync defaults to calling
    /// it with the same id and token, so both behave the same unless the close is overridden.
    /// </summary>
    Task DisconnectSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>Ends the session on the server (the engineer closes it).</summary>
    Task CloseSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
        => DisconnectSessionAsync(sessionId, cancellationToken);

    Task SendSessionTelemetryAsync(
        Guid sessionId,
        SessionTelemetryRequest request,
        CancellationToken cancellationToken = default);

    Task ReportSessionEventAsync(
        Guid sessionId,
        SessionEventRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a plain yes-or-no health answer rather than a response object.
    /// </summary>
    Task<bool> CheckHealthAsync(
        CancellationToken cancellationToken = default);
}
