/*
 * Records for the messages sent when a master or gateway registers, and their replies, plus a rule
 * that decides from a site's capability list whether it can be offered as a client to connect to.
 */
using System.Text.Json.Serialization;

namespace PelroTro.Protocol.Control;

public sealed record RegisterMasterRequest(
    string MasterId,
    string DisplayName,
    string Version,
    IReadOnlyList<string> Capabilities);

public sealed record RegisterMasterResponse(
    string MasterId,
    bool Accepted,
    string Message);

public static class RemoteSiteConnectionPolicy
{
    public const string EmbeddedEngineerGatewayCapability = "embedded-gateway";

    public static bool IsConnectableClient(SiteStatusDto site) =>
        IsConnectableClient(site.Capabilities);

    /// <summary>
    /// A null list counts as connectable. Otherwise, any entry equal to the embedded gateway
    /// marker, ignoring case, excludes the site, so "Embedded-Gateway" excludes it too.
    /// </summary>
    public static bool IsConnectableClient(IReadOnlyList<string>? capabilities) =>
        capabilities is null ||
        !capabilities.Any(capability => string.Equals(capability, EmbeddedEngineerGatewayCapability, StringComparison.OrdinalIgnoreCase));
}

public sealed record RegisterGatewayRequest(
    string GatewayId,
    string DisplayId,
    string ObjectName,
    IReadOnlyList<PublishedRouteDto> PublishedRoutes,
    string Version,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<PublishedServiceDto>? PublishedServices = null,
    bool RequiresAccessPassword = false,
    string? AccessPasswordSalt = null,
    string? AccessPasswordVerifier = null,
    int AccessPasswordIterations = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? AccessProtocol = null);

public sealed record RegisterGatewayResponse(
    Guid SiteId,
    string GatewayId,
    bool Accepted,
    string Message);
