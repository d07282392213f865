/*
 * Contract for beginning an access attempt against a named gateway and for aborting it.
 */
namespace PelroTro.Transport.Sessions;

public interface IAccessAttemptSessionManager
{
    Task BeginAccessAttemptAsync(string gateway, CancellationToken cancellationToken);
    Task AbortAccessAttemptAsync(CancellationToken cancellationToken);
}
