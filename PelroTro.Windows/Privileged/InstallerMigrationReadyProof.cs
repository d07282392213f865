/*
 * Builds and checks the readiness receipt for a migration handled by the current installer helper.
 * CreateCanonicalAsync issues a receipt only to the original canonical ordinary app of the
 * journal's SID and session. It also requires that the service PID and payload id read the same
 * before and after the helper readiness await, which catches a change during that wait.
 * RequireCurrentInstallerProof runs InstallerMigrationCompletion validation, then additionally
 * requires installer-current mode and a service PID and payload id matching the supplied values.
 */
using PelroTro.Privileged.Installation;

namespace PelroTro.Windows.Privileged;

internal static class InstallerMigrationReadyProof
{
    internal const string CurrentInstallerMode = "installer-current";
    internal static async Task<InstallerMigrationBootstrap.MigrationReady> CreateCanonicalAsync(
        bool canonicalOrdinary, InstallerMigrationBootstrap.MigrationJournal journal, int pid,
        DateTime creationUtc, string sid, int session, Func<uint> readServicePid, Func<string> readPayloadId,
        Func<Task<bool>> currentHelperReady)
    {
        if (!canonicalOrdinary || sid != journal.OriginalSid || session != journal.OriginalSession)
            throw new UnauthorizedAccessException("Installer readiness requires the original canonical ordinary app.");
        var service = readServicePid();
        var payload = readPayloadId();
        if (service == 0 || !ProtectedPayloadIdentity.IsPayloadId(payload ?? "") || !await currentHelperReady().ConfigureAwait(false)
            || readServicePid() != service || readPayloadId() != payload)
            throw new IOException("Текущий системный компонент установщика ещё не подтверждён.");
        return new(pid, creationUtc, sid, session, journal.Role, journal.Version, journal.Nonce, DateTimeOffset.UtcNow,
            CurrentInstallerMode, service, payload);
    }
    internal static void RequireCurrentInstallerProof(InstallerMigrationBootstrap.MigrationReady ready,
        InstallerMigrationBootstrap.MigrationJournal journal, int pid, DateTime creationUtc, bool ordinaryCanonicalChild,
        uint currentServicePid, string expectedPayloadId)
    {
        InstallerMigrationCompletion.ValidateReadinessReceipt(ready, journal, pid, creationUtc);
        // The DateTimeOffset constructor uses a zero offset for a creationUtc of Kind Utc, and the
        // local offset for Local or Unspecified. The receipt must not predate the child's
        // creation.
        if (!ordinaryCanonicalChild || ready.Mode != CurrentInstallerMode || ready.ServiceProcessId == 0
            || ready.ServiceProcessId != currentServicePid || !ProtectedPayloadIdentity.IsPayloadId(expectedPayloadId ?? "")
            || ready.PrivilegedPayloadId != expectedPayloadId || ready.Utc < new DateTimeOffset(creationUtc))
            throw new InvalidDataException("Canonical current-helper readiness proof does not match the owned child and running service.");
    }
}
