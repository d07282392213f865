/*
 * Persisted lease state: the owner, an optional bound session, creation and confirmation times, a
 * control-plane failure time, and settings from before and after the apply.
 */
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

internal sealed record GatewaySessionConfigurationLease(
    string OwnerMasterDeviceId,
    Guid? SessionId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastConfirmedAtUtc,
    DateTimeOffset? LastControlPlaneFailureAtUtc,
    GatewayLocalSettings PreviousSettings,
    GatewayLocalSettings AppliedSettings);
