/*
 * Chooses the base URI for requests, moves off the primary after transport failures and tries to
 * return to it. By default a network recheck is the same return attempt.
 */
namespace PelroTro.Transport.Configuration;

public interface IServerEndpointSelector
{
    Uri PrimaryBaseUri { get; }
    Uri CurrentBaseUri { get; }
    bool IsFallbackActive { get; }

    Task<Uri> GetCurrentBaseUriAsync(CancellationToken cancellationToken = default);
    Task<Uri> HandleTransportFailureAsync(Uri failedRequestUri, CancellationToken cancellationToken = default);
    Task TryRecoverPrimaryAsync(CancellationToken cancellationToken = default);
    Task RecheckNetworkAsync(CancellationToken cancellationToken = default) => TryRecoverPrimaryAsync(cancellationToken);
}
