/*
 * Defines the contract for opening and closing one current remote access session, plus an
 * in-memory version that builds sessions locally with no network call. The overload taking a
 * password proof has a default body that drops the proof and forwards to the four-argument
 * ConnectAsync, so an implementation needs only that one.
 */
using PelroTro.Core.Models;
using PelroTro.Core.Sessions;

namespace PelroTro.Transport.Sessions;

/// <summary>Manages a logical remote desktop session across transports.</summary>
public interface ISessionManager
{
    RemoteAccessSession? CurrentSession { get; }
    Task<RemoteAccessSession> ConnectAsync(Guid siteId, string? gatewayId = null, string? userLogin = null, CancellationToken cancellationToken = default);
    Task<RemoteAccessSession> ConnectAsync(Guid siteId, string? gatewayId, string? userLogin, string? accessPasswordProof, CancellationToken cancellationToken) => ConnectAsync(siteId, gatewayId, userLogin, cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}

/// <summary>In-memory stub session manager for testing (no REST call).</summary>
public sealed class StubSessionManager : ISessionManager
{
    public RemoteAccessSession? CurrentSession { get; private set; }

    /// <summary>
    /// Each call replaces CurrentSession with a new Active P2P session under a fresh id, whatever
    /// was current before; userLogin is not used.
    /// </summary>
    public Task<RemoteAccessSession> ConnectAsync(Guid siteId, string? gatewayId = null, string? userLogin = null, CancellationToken cancellationToken = default)
    {
        CurrentSession = new RemoteAccessSession(
            Guid.NewGuid(),
            siteId,
            Guid.Parse("11111111-1111-1111-1111-111111111111"),
            SessionState.Active,
            TransportMode.P2P,
            DateTimeOffset.UtcNow,
            gatewayId);
        return Task.FromResult(CurrentSession);
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The session is kept but copied with State Ended; with no session it stays null, so
        // repeated calls just set Ended again.
        CurrentSession = CurrentSession is null
            ? null
            : CurrentSession with { State = SessionState.Ended };
        return Task.CompletedTask;
    }
}
