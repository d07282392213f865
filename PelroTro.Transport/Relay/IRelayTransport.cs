/*
 * Contract for starting a relay for one session and stopping it.
 */
namespace PelroTro.Transport.Relay;

public interface IRelayTransport
{
    Task StartAsync(Guid sessionId, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
