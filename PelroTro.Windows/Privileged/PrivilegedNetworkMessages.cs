/*
 * Request payloads for privileged network calls. One starts a network with its CIDR, LAN
 * interface, traffic options, published routes and an access permit. The others name a lease for
 * configure, route and packet-read operations.
 */
using System.Text.Json.Serialization;
using PelroTro.Privileged;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Windows.Privileged;

public sealed record NetworkStartRequest(
    string Cidr, Guid LogicalSessionId, string LanInterfaceId = "",
    bool AllowBroadcastTraffic = false, bool AllowMulticastTraffic = false,
    string[]? PublishedRoutes = null,
    AccessPermitDto? AccessPermit = null);

public sealed record NetworkLeaseRequest(Guid LeaseId);

public sealed record NetworkConfigureRequest(Guid LeaseId, NetworkStartRequest Configuration);

public sealed record NetworkRouteRequest(Guid LeaseId, string Cidr);

public sealed record NetworkReadRequest(Guid LeaseId, int MaximumPackets = 64);
