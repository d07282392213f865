/*
 * Carries a site's id, name, published subnet and connection status.
 */
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Sites;

public sealed record SiteSummaryDto(
    Guid Id,
    string Name,
    string PublishedSubnet,
    ConnectionStatus Status
);
