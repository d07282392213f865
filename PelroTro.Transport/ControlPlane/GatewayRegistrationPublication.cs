/*
 * Lists gateway client capabilities and publishes a registration. A client that also implements
 * ILatestGatewayRegistrationPublisher receives the request factory itself; any other client gets
 * one request built immediately.
 */
using PelroTro.Core.Versioning;
using PelroTro.Protocol.Control;
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.ControlPlane;

public static class GatewayRegistrationPublication
{
    /// <summary>
    /// Returns a new array on each call. The build and run entries embed BuildVersion.BuildNumber
    /// and OperationTrace.RunId.
    /// </summary>
    public static IReadOnlyList<string> ClientCapabilities() => new[]
    {
        "registration",
        "heartbeat",
        "published-services",
        "overlay-l3",
        "udp-data-plane-v1",
        "raw-l3-windivert",
        "commands",
        "build:" + BuildVersion.BuildNumber,
        "run:" + PelroTro.Diagnostics.Diagnostics.OperationTrace.RunId,
        "scheduled-update-v1",
    };

    public static Task<RegisterGatewayResponse> PublishAsync(
        IControlPlaneClient client, Func<RegisterGatewayRequest> currentRequest, CancellationToken cancellationToken = default)
        => client is ILatestGatewayRegistrationPublisher latest
            ? latest.PublishGatewayAsync(currentRequest, cancellationToken)
            : client.RegisterGatewayAsync(currentRequest(), cancellationToken);
}
