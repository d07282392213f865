/*
 * Holds the id of the Gateway on this machine and rejects it as a connection target. The id is
 * fixed at construction and must be non-blank. EnsureRemote first rejects a blank target, then one
 * that matches the local id, reusing IsLocalGateway for that match.
 */
using System;

namespace PelroTro.Core.Identity;

/// <summary>
/// Prevents Engineer from treating its local Gateway as a remote target.
/// </summary>
public sealed class LocalGatewayGuard
{
    public LocalGatewayGuard(string localGatewayId)
    {
        if (string.IsNullOrWhiteSpace(localGatewayId))
        {
            throw new ArgumentException("Local base identity is required.", nameof(localGatewayId));
        }
        LocalGatewayId = localGatewayId;
    }

    public string LocalGatewayId { get; }

    /// <summary>
    /// The comparison ignores case, so "GW_ABC" and "gw_abc" count as the same Gateway.
    /// </summary>
    public bool IsLocalGateway(string gatewayId) =>
        string.Equals(LocalGatewayId, gatewayId, StringComparison.OrdinalIgnoreCase);

    public void EnsureRemote(string gatewayId)
    {
        if (string.IsNullOrWhiteSpace(gatewayId))
        {
            throw new InvalidOperationException("Explicit remote Gateway identity is required.");
        }
        if (IsLocalGateway(gatewayId))
        {
            throw new InvalidOperationException("Подключение к Gateway на этом компьютере недоступно.");
        }
    }
}
