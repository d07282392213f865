/*
 * Declares publishing a gateway registration whose request comes from a delegate; the response may
 * be null.
 */
using PelroTro.Protocol.Control;

namespace PelroTro.Transport.ControlPlane;

public interface ILatestGatewayRegistrationPublisher
{
    Task<RegisterGatewayResponse?> PublishGatewayAsync(
        Func<RegisterGatewayRequest> currentRequest,
        CancellationToken cancellationToken = default);
}
