/*
 * Declares a factory of HttpClient instances with a given timeout; GatewayOwnershipClient disposes
 * each one after a single request.
 */
using PelroTro.Transport.Diagnostics;

namespace PelroTro.Transport.Configuration;

public interface IServerHttpClientFactory
{
    HttpClient Create(TimeSpan timeout);
}
