/*
 * Two immutable records: a site with its published subnet and Gateway status, and a user account.
 */
using System;

namespace PelroTro.Core.Models;

public sealed record SiteObject(
    Guid Id,
    string Name,
    string PublishedSubnet,
    ConnectionStatus GatewayStatus,
    DateTimeOffset LastSeenAt);

public sealed record UserAccount(Guid Id, string Login, string DisplayName);
