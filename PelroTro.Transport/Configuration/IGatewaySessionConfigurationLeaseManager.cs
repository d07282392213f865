using PelroTro.Core.Configuration;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Configuration;

/// <summary>Owns an acknowledged remote gateway reconfiguration for its complete live-session lifetime.</summary>
public interface IGatewaySessionConfigurationLeaseManager
{
    /// <summary>True when a previous configuration is retained for automatic rollback.</summary>
    bool HasActiveLease { get; }

    /// <summary>Installed LAN interface retained by the active lease, if it persisted one.</summary>
    string? PreviousLanInterfaceId => null;

    /// <summary>Durably rotates away stale session credentials and returns activated settings, preserving the retained previous tuple only if missing.</summary>
    GatewayLocalSettings PrepareForRemoteApply(string ownerMasterDeviceId);

    /// <summary>Records activation after the agent successfully replaces its in-memory transport options.</summary>
    void RecordAppliedSettings(GatewayLocalSettings settings);

    /// <summary>Returns false when an active owner has no viable live session and rollback must proceed.</summary>
    Task<bool> ReconcileAsync(IReadOnlyList<GatewaySessionDto> activeSessions, CancellationToken cancellationToken = default);

    /// <summary>Returns false when transport/control-plane failures prove the retained owner is no longer manageable.</summary>
    Task<bool> RecordControlPlaneFailureAsync(CancellationToken cancellationToken = default);

    /// <summary>Atomically restores the retained gateway identity/secret/server destination and ends the owner stickiness.</summary>
    Task<bool> RollbackAsync(string reason, CancellationToken cancellationToken = default);
}
