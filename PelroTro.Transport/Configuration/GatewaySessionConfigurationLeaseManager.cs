/*
 * Keeps a JSON lease file that records which master device pushed session-scoped Client settings
 * and what the settings were before, so they can be restored later. PrepareForRemoteApply creates
 * or refreshes the lease, and RecordAppliedSettings then stores what was applied; it requires that
 * a lease already exists. ReconcileAsync, RecordControlPlaneFailureAsync and RollbackAsync decide
 * whether to restore. Restoring puts back the temporary LAN address, writes the previous settings
 * to the local store and the runtime configuration, resets every TCP packet handler and then
 * deletes the lease. The public mutating methods all take one semaphore and re-read the lease from
 * disk, so the file carries all lease state between calls.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Commands;
using PelroTro.Transport.Overlay;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Configuration;

public sealed class GatewaySessionConfigurationLeaseManager : IGatewaySessionConfigurationLeaseManager
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; output is indented, and
    /// non-ASCII characters are written as-is rather than escaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// A lease that never got bound to a session is rolled back by ReconcileAsync once it is at
    /// least this old and no session is active.
    /// </summary>
    private static readonly TimeSpan PendingSessionGrace = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Measured from the first failure recorded, not the latest one.
    /// </summary>
    private static readonly TimeSpan ControlPlaneFailureGrace = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Single permit, so prepare, record, reconcile, failure and rollback paths never interleave
    /// their reads and writes of the lease file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _leasePath;
    private readonly IGatewayLocalSettingsStore _settingsStore;
    private readonly IGatewayRuntimeConfiguration _runtimeConfiguration;
    private readonly IEnumerable<IClientLanManagementService> _lanManagementServices;
    private readonly IEnumerable<TcpGatewayLanPacketHandler> _tcpPacketHandlers;
    private readonly ILogger<GatewaySessionConfigurationLeaseManager> _logger;

    public GatewaySessionConfigurationLeaseManager(
        IGatewayLocalSettingsStore settingsStore,
        IGatewayRuntimeConfiguration runtimeConfiguration,
        IEnumerable<IClientLanManagementService> lanManagementServices,
        IEnumerable<TcpGatewayLanPacketHandler> tcpPacketHandlers,
        ILogger<GatewaySessionConfigurationLeaseManager> logger,
        string? leasePath = null)
    {
        _settingsStore = settingsStore;
        _runtimeConfiguration = runtimeConfiguration;
        _lanManagementServices = lanManagementServices;
        _tcpPacketHandlers = tcpPacketHandlers;
        _logger = logger;
        // With no path supplied, the lease lives under the application data folder.
        _leasePath = leasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "gateway-session-configuration.json");
    }

    /// <summary>
    /// Reads the disk on every access without taking the gate; an unreadable or corrupt file counts
    /// as no lease.
    /// </summary>
    public bool HasActiveLease
    {
        get { return LoadLease() is not null; }
    }

    public string? PreviousLanInterfaceId
    {
        get { return LoadLease()?.PreviousSettings.LanInterfaceId; }
    }

    /// <summary>
    /// Returns a copy of the current runtime settings, including keep-awake from the local store.
    /// It throws GatewayConfigurationLeaseConflictException when a different owner holds the lease.
    /// </summary>
    public GatewayLocalSettings PrepareForRemoteApply(string ownerMasterDeviceId)
    {
        _gate.Wait();

        try
        {
            // Blank owners all map to one fixed id, so such commands share a single lease with
            // each other.
            var owner = string.IsNullOrWhiteSpace(ownerMasterDeviceId)
                ? "legacy-remote-command"
                : ownerMasterDeviceId.Trim();
            // Runtime options have no keep-awake value, so it is taken from the local settings
            // store.
            var current = Complete(_runtimeConfiguration.Current);
            var keepAwake = _settingsStore.Load().KeepAwakeEnabled;
            current.KeepAwakeEnabled = keepAwake;
            var existing = LoadLease();

            // The incoming owner is trimmed and compared case-insensitively; on a conflict the
            // file is left untouched.
            if (existing is not null &&
                !string.Equals(existing.OwnerMasterDeviceId, owner, StringComparison.OrdinalIgnoreCase))
            {
                throw new GatewayConfigurationLeaseConflictException(existing.OwnerMasterDeviceId);
            }

            // A repeat prepare by the same owner keeps the original baseline. For example, after
            // two applies by one owner, rollback still restores the settings from before the first
            // apply, not the first apply's result.
            var previous = existing is null
                ? current
                : Clone(existing.PreviousSettings);
            previous.KeepAwakeEnabled = keepAwake;
            // SessionId and CreatedAtUtc carry over from an existing lease, and the failure time
            // is cleared. AppliedSettings holds the current settings until RecordAppliedSettings
            // replaces them.
            var lease = new GatewaySessionConfigurationLease(
                owner,
                existing?.SessionId,
                existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow,
                null,
                Clone(previous),
                Clone(current));

            SaveLease(lease);
            return Clone(current);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Throws if no readable lease exists, so it must follow PrepareForRemoteApply; it also clears
    /// any recorded control-plane failure.
    /// </summary>
    public void RecordAppliedSettings(GatewayLocalSettings settings)
    {
        _gate.Wait();

        try
        {
            var lease = LoadLease() ?? throw new InvalidOperationException("Session configuration lease was not prepared.");
            SaveLease(lease with
            {
                AppliedSettings = Clone(settings),
                LastConfirmedAtUtc = DateTimeOffset.UtcNow,
                LastControlPlaneFailureAtUtc = null
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true only if this call rolled back.
    /// </summary>
    public async Task<bool> ReconcileAsync(IReadOnlyList<GatewaySessionDto> activeSessions, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var lease = LoadLease();

            if (lease is null)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            // If the owner has several sessions, the one with the latest CreatedAt wins.
            var ownedSession = activeSessions
                .Where(session => string.Equals(session.MasterDeviceId, lease.OwnerMasterDeviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(session => session.CreatedAt)
                .FirstOrDefault();

            if (ownedSession is not null)
            {
                // Binding the lease to the session id makes any later absence of that session
                // trigger the rollback below.
                SaveLease(lease with
                {
                    SessionId = ownedSession.SessionId,
                    LastConfirmedAtUtc = now,
                    LastControlPlaneFailureAtUtc = null
                });
                return false;
            }

            // A bound lease whose owner no longer has any session is restored at once, with no
            // grace period.
            if (lease.SessionId.HasValue)
            {
                return await RollbackCoreAsync("session-ended-or-replaced", cancellationToken).ConfigureAwait(false);
            }

            // An unbound lease while other masters hold sessions is rolled back immediately.
            if (activeSessions.Count > 0)
            {
                return await RollbackCoreAsync("session-owned-by-another-engineer", cancellationToken).ConfigureAwait(false);
            }

            // Example: a lease created at t is kept by a reconcile at t+119 s and rolled back at
            // t+120 s.
            if (now - lease.CreatedAtUtc >= PendingSessionGrace)
            {
                return await RollbackCoreAsync("session-was-not-created", cancellationToken).ConfigureAwait(false);
            }

            // Still inside the grace period with no sessions, so the lease is kept and confirmed.
            SaveLease(lease with { LastConfirmedAtUtc = now, LastControlPlaneFailureAtUtc = null });
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns true only if this call rolled back.
    /// </summary>
    public async Task<bool> RecordControlPlaneFailureAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var lease = LoadLease();

            if (lease is null)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            // The first report stores the current time, and later reports keep that timestamp. For
            // example, reports at 0 s, 30 s and 74 s keep the lease, and one at 75 s rolls back. A
            // successful reconcile or record clears the timestamp and restarts the window.
            var firstFailure = lease.LastControlPlaneFailureAtUtc ?? now;

            if (now - firstFailure >= ControlPlaneFailureGrace)
            {
                return await RollbackCoreAsync("control-plane-unavailable", cancellationToken).ConfigureAwait(false);
            }

            SaveLease(lease with { LastControlPlaneFailureAtUtc = firstFailure });
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RollbackAsync(string reason, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            return await RollbackCoreAsync(reason, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must already hold _gate. Returns false when there is no lease.
    /// </summary>
    private async Task<bool> RollbackCoreAsync(string reason, CancellationToken cancellationToken)
    {
        (_runtimeConfiguration as IGatewayNetworkActivation)?.ClearNetworkRequest();
        var lease = LoadLease();

        if (lease is null)
        {
            return false;
        }

        Exception? addressFailure = null;

        try
        {
            // Only the first registered LAN service is asked to restore the address, and none
            // registered skips this step. A failure is held back until the settings have been
            // restored.
            var lanService = _lanManagementServices.FirstOrDefault();

            if (lanService is not null)
            {
                await lanService.RestoreTemporaryAddressAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exc)
        {
            addressFailure = exc;
            _logger.LogError(exc, "Temporary LAN address rollback failed. Reason={Reason}", reason);
        }

        // Keep-awake is taken from the store's current value inside Update, so rollback never
        // reverts it to the baseline.
        var restored = Clone(lease.PreviousSettings);
        restored = _settingsStore.Update(currentLocal =>
        {
            restored.KeepAwakeEnabled = currentLocal.KeepAwakeEnabled;
            return restored;
        });
        // The runtime configuration is applied only after the store write has returned.
        _runtimeConfiguration.Apply(restored);

        foreach (var handler in _tcpPacketHandlers)
        {
            handler.ResetState("Session configuration rolled back: " + reason);
        }

        // The lease stays on disk, so a later rollback re-runs the whole sequence, including the
        // address restore.
        if (addressFailure is not null)
        {
            _logger.LogWarning(
                "Session settings were restored, but the lease is retained so temporary address removal can be retried. OwnerMasterDeviceId={Owner}; SessionId={SessionId}; Reason={Reason}",
                lease.OwnerMasterDeviceId,
                lease.SessionId,
                reason);

            throw new InvalidOperationException(
                "Client settings were restored, but the temporary Windows address could not be removed (" + reason + ").",
                addressFailure);
        }

        // A failed delete is only logged; the method still reports success.
        TryDeleteLease();
        _logger.LogInformation(
            "Session-scoped Client configuration restored. OwnerMasterDeviceId={Owner}; SessionId={SessionId}; Reason={Reason}",
            lease.OwnerMasterDeviceId,
            lease.SessionId,
            reason);

        return true;
    }

    /// <summary>
    /// A missing file gives null. IO, JSON and access errors are logged and also give null; other
    /// exceptions propagate.
    /// </summary>
    private GatewaySessionConfigurationLease? LoadLease()
    {
        try
        {
            if (!File.Exists(_leasePath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<GatewaySessionConfigurationLease>(File.ReadAllText(_leasePath), JsonOptions);
        }
        catch (Exception exc) when (exc is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exc, "Client session configuration lease could not be read. Path={Path}", _leasePath);
            return null;
        }
    }

    /// <summary>
    /// Writing to a .tmp file and then moving it over the lease means readers never see a
    /// half-written file, and an interrupted write leaves the old lease intact.
    /// </summary>
    private void SaveLease(GatewaySessionConfigurationLease lease)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_leasePath)!);
        var temporaryPath = _leasePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(lease, JsonOptions));
        File.Move(temporaryPath, _leasePath, overwrite: true);
    }

    private void TryDeleteLease()
    {
        try
        {
            if (File.Exists(_leasePath))
            {
                File.Delete(_leasePath);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exc, "Client session configuration lease could not be deleted. Path={Path}", _leasePath);
        }
    }

    /// <summary>
    /// Copies the subnet list into a new list; KeepAwakeEnabled is left at its default for the
    /// caller to set.
    /// </summary>
    private static GatewayLocalSettings Complete(GatewayOptions current)
    {
        return new GatewayLocalSettings
        {
            GatewayObjectName = current.GatewayObjectName,
            PublishedSubnet = current.PublishedSubnet,
            PublishedSubnets = current.PublishedSubnets.ToList(),
            AllowDiscoveryTraffic = current.AllowDiscoveryTraffic,
            AllowBroadcastTraffic = current.AllowBroadcastTraffic,
            AllowMulticastTraffic = current.AllowMulticastTraffic,
            LanProbeTarget = current.LanProbeTarget,
            LanInterfaceId = current.LanInterfaceId,
            LanTemporaryAddress = current.LanTemporaryAddress,
            LanTemporaryPrefixLength = current.LanTemporaryPrefixLength
        };
    }

    /// <summary>
    /// The subnet list is copied so the lease snapshots share no list instance, and a null list
    /// stays null.
    /// </summary>
    private static GatewayLocalSettings Clone(GatewayLocalSettings source)
    {
        return new GatewayLocalSettings
        {
            GatewayObjectName = source.GatewayObjectName,
            PublishedSubnet = source.PublishedSubnet,
            PublishedSubnets = source.PublishedSubnets?.ToList(),
            AllowDiscoveryTraffic = source.AllowDiscoveryTraffic,
            AllowBroadcastTraffic = source.AllowBroadcastTraffic,
            AllowMulticastTraffic = source.AllowMulticastTraffic,
            LanProbeTarget = source.LanProbeTarget,
            LanInterfaceId = source.LanInterfaceId,
            LanTemporaryAddress = source.LanTemporaryAddress,
            LanTemporaryPrefixLength = source.LanTemporaryPrefixLength,
            KeepAwakeEnabled = source.KeepAwakeEnabled
        };
    }
}

public sealed partial class GatewayConfigurationLeaseConflictException : InvalidOperationException
{
    /// <summary>
    /// Carries the id of the owner currently holding the lease, so callers can report who blocks
    /// the apply.
    /// </summary>
    public GatewayConfigurationLeaseConflictException(string ownerMasterDeviceId)
        : base("Client configuration is held by another engineer session: " + ownerMasterDeviceId)
        => OwnerMasterDeviceId = ownerMasterDeviceId;

    public string OwnerMasterDeviceId { get; }
}
