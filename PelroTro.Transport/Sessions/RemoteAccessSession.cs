using PelroTro.Core.Models;
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Sessions;

/// <summary>The engineer's current remote access session as the session manager sees it.</summary>
public sealed record RemoteAccessSession(
    Guid Id,
    Guid SiteId,
    Guid UserId,
    SessionState State,
    TransportMode TransportMode,
    DateTimeOffset CreatedAtUtc,
    string? GatewayId = null)
{
    /// <summary>
    /// Alias of Id. Both names always return the same Guid.
    /// </summary>
    public Guid SessionId => Id;
}

/// <summary>
/// CreatedAtUtc comes from this machine's clock at mapping time, not from the control-plane reply.
/// </summary>
public static class RemoteAccessSessionMapping
{
    /// <summary>Session confirmed by the control plane; the request's gateway and a fallback user fill what the reply omits.</summary>
    public static RemoteAccessSession ToRemoteAccessSession(
        this CreateSessionResponse response,
        Guid siteId,
        string? gatewayId,
        Guid fallbackUserId)
        => new(
            response.SessionId,
            siteId,
            response.UserId ?? fallbackUserId,
            response.State,
            response.SelectedTransport,
            DateTimeOffset.UtcNow,
            response.GatewayId ?? gatewayId);
}
