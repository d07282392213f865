/*
 * Immutable record of a gateway's object name, published subnet and agent version.
 */
namespace PelroTro.Protocol.Gateways;

public sealed record RegisterGatewayRequest(
    string ObjectName,
    string PublishedSubnet,
    string AgentVersion);
