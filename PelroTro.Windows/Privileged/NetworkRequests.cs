/*
 * Records exchanged over the privileged network protocol: lease packet writes, LAN address
 * settings, and responses carrying a lease, its state, packets or nothing.
 */
using System.Text.Json.Serialization;
using PelroTro.Windows.Networking;

namespace PelroTro.Windows.Privileged;
public sealed record NetworkWriteRequest(Guid LeaseId, byte[][] Packets);
public sealed record NetworkLanRequest(string InterfaceId, string Address, int PrefixLength);
/// <summary>
/// While false, AccessPermitEnforced is left out of written JSON, here and in NetworkEmptyResponse,
/// so only a true value appears on the wire.
/// </summary>
public sealed record NetworkStartedResponse(Guid LeaseId, Guid ServiceEpoch = default, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool AccessPermitEnforced = false);
public sealed record NetworkLeaseSnapshot(Guid ServiceEpoch, NetworkLeaseState State, Guid LeaseId, Guid LogicalSessionId, TunnelAdapterStatus? AdapterStatus = null);
public sealed record NetworkPacketsResponse(byte[][] Packets);
public sealed record NetworkEmptyResponse([property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool AccessPermitEnforced = false);
