/*
 * Immutable reply giving site id, object name and connection status.
 */
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Gateways;

public sealed record RegisterGatewayResponse(
    Guid SiteId,
    string ObjectName,
    ConnectionStatus Status);
