/*
 * Declares an asynchronous health check of the server at a base URI.
 */
namespace PelroTro.Transport.Configuration;

public interface IServerHealthProbe
{
    Task<bool> IsHealthyAsync(Uri baseUri, CancellationToken cancellationToken = default);
}
