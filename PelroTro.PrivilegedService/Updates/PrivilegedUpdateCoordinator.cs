/*
 * Tracks update tickets for the Engineer and Gateway applications from staging to confirmation.
 * Every read and change of the ticket map and launch list happens under one lock. Stage registers
 * a ticket for the calling process, and Apply only marks it. ReapExitedOwners does the work on
 * each call: it drops stale tickets and installs marked ones once their owner has exited and no
 * copy of the application runs. Later calls commit or roll back each launch. All file work goes to
 * SignedPrivilegedUpdateStore; this class only decides when it happens.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using PelroTro.Privileged;
using PelroTro.Privileged.Updates;

namespace PelroTro.PrivilegedService.Updates;

/// <summary>
/// Owns update tickets between staging and confirmation. A staged ticket belongs to the process that staged it;
/// after <c>update.apply</c> the swap waits until that process has exited and no copy of the role application
/// runs, then the folders are exchanged, the application is restarted in the owner's session, and the update
/// is committed once the new application stays up (or rolled back if it dies during start-up).
/// </summary>
internal sealed class PrivilegedUpdateCoordinator : IAsyncDisposable
{
    /// <summary>
    /// A launched update that is still running 15 s after its start is committed. An exit noticed
    /// before that commit rolls it back.
    /// </summary>
    private static readonly TimeSpan StartupProof = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long after Apply the application may keep running, or the owner may stay busy, before
    /// the ticket is dropped.
    /// </summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Tickets not applied within 30 minutes of staging are discarded.
    /// </summary>
    private static readonly TimeSpan UnusedTicket = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Called with the ticket owner. Apply refuses, and installation waits, while it returns false.
    /// </summary>
    private readonly Func<NetworkClientIdentity, bool> _ownerIdle;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the prepared update's Id, ignoring case. A ticket leaves the map when it is
    /// discarded, or just before installation.
    /// </summary>
    private readonly Dictionary<string, Ticket> _tickets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Updates already swapped in and launched, waiting for the start-up proof.
    /// </summary>
    private readonly List<Launch> _launches = [];

    public PrivilegedUpdateCoordinator(SignedPrivilegedUpdateStore store, Func<NetworkClientIdentity, bool> ownerIdle,
        ILoggerFactory loggerFactory)
    {
        Store = store;
        _ownerIdle = ownerIdle;
        _logger = loggerFactory.CreateLogger<PrivilegedUpdateCoordinator>();
    }

    public SignedPrivilegedUpdateStore Store { get; }

    public bool HasPendingUpdates
    {
        get
        {
            lock (_gate) return _tickets.Count != 0 || _launches.Count != 0;
        }
    }

    public PrivilegedUpdateStageResponse Stage(BrokerPeer peer, PreparedPrivilegedUpdate prepared)
    {
        RequireRole(peer);
        // The prepared role string must equal this caller's role name, so an engineer cannot stage
        // a gateway release, and the reverse.
        if (prepared.Role != RoleName(peer.Owner.Role))
            throw new UnauthorizedAccessException("The staged update belongs to another product role.");
        lock (_gate)
        {
            // At most one installation runs per role. A running launch, or an apply-requested
            // ticket of the same role, blocks staging.
            if (_launches.Any(launch => launch.Applied.Role == prepared.Role) ||
                _tickets.Values.Any(ticket => ticket.ApplyRequested && ticket.Prepared.Role == prepared.Role))
                throw new InvalidOperationException("Another update of this product is being installed.");
            // The caller's earlier tickets are discarded, so a new stage replaces them. Add still
            // throws if another owner already holds the same Id.
            foreach (var stale in _tickets.Values.Where(ticket => ticket.Owner == peer.Owner).ToArray())
                DiscardLocked(stale);
            _tickets.Add(prepared.Id, new Ticket(peer, prepared, DateTime.UtcNow));
        }

        _logger.LogInformation("Update {Version} staged for {Role} as {Ticket}.", prepared.Version, prepared.Role,
            prepared.Id);
        return new PrivilegedUpdateStageResponse(prepared.Id, prepared.Version);
    }

    public PrivilegedUpdateApplyResponse Apply(BrokerPeer peer, string ticket, bool restartHidden)
    {
        RequireRole(peer);
        lock (_gate)
        {
            var entry = Owned(peer, ticket);
            if (entry.ApplyRequested) throw new InvalidOperationException("The update is already being installed.");
            // This check comes before anything is recorded. A refused request leaves the ticket
            // unchanged and can be retried.
            if (!_ownerIdle(peer.Owner))
                throw new InvalidOperationException("Update installation waits until PelroTro network sessions end.");
            entry.ApplyRequested = true;
            entry.RestartHidden = restartHidden;
            // ExitWait is measured from this moment, not from the owner's exit.
            entry.ApplyRequestedUtc = DateTime.UtcNow;
        }

        _logger.LogInformation("Update {Ticket} accepted; waiting for the application to exit.", ticket);
        // true means only that the ticket was accepted. Installation happens later, in
        // ReapExitedOwners.
        return new PrivilegedUpdateApplyResponse(true);
    }

    public PrivilegedUpdateMaintenanceResponse Discard(BrokerPeer peer, string ticket)
    {
        lock (_gate)
        {
            // Unknown, foreign and already-applying tickets return false instead of throwing. A
            // null ticket looks up an empty key.
            if (!_tickets.TryGetValue(ticket ?? "", out var entry) || entry.Owner != peer.Owner ||
                entry.ApplyRequested)
                return new PrivilegedUpdateMaintenanceResponse(false);
            DiscardLocked(entry);
            return new PrivilegedUpdateMaintenanceResponse(true);
        }
    }

    /// <summary>Drops this owner's unused tickets and, when nothing is in flight, leftovers of interrupted staging.</summary>
    public PrivilegedUpdateMaintenanceResponse Maintain(BrokerPeer peer)
    {
        RequireRole(peer);
        lock (_gate)
        {
            // Only this owner's unapplied tickets older than UnusedTicket are dropped. Other
            // owners' tickets are untouched.
            foreach (var entry in _tickets.Values
                         .Where(ticket => ticket.Owner == peer.Owner && !ticket.ApplyRequested &&
                                          DateTime.UtcNow - ticket.StagedUtc > UnusedTicket).ToArray())
                DiscardLocked(entry);
            // Recovery of interrupted swaps is tried only when nothing at all, from any owner, is
            // staged or launching.
            if (_tickets.Count != 0 || _launches.Count != 0)
                return new PrivilegedUpdateMaintenanceResponse(false);
            // RequireStopped is handed to the store as the per-role precondition.
            foreach (var role in Store.RecoverInterruptedUpdates(RequireStopped))
                _logger.LogWarning("Interrupted {Role} update was rolled back during maintenance.", role);
            return new PrivilegedUpdateMaintenanceResponse(true);
        }
    }

    /// <summary>Advances every ticket: drops orphans, swaps folders after the owner exited, confirms restarts.</summary>
    public void ReapExitedOwners()
    {
        lock (_gate)
        {
            // Snapshots allow entries to be removed while iterating.
            foreach (var entry in _tickets.Values.ToArray())
            {
                if (!entry.ApplyRequested)
                {
                    // An unapplied ticket is dropped once its process is gone, or once it is older
                    // than UnusedTicket.
                    if (!entry.Peer.IsAlive || DateTime.UtcNow - entry.StagedUtc > UnusedTicket) DiscardLocked(entry);
                    continue;
                }

                // An apply-requested ticket waits without limit while its own process lives.
                // ExitWait applies only after that process has exited.
                if (entry.Peer.IsAlive) continue;
                var executable = Store.GetFixedApplicationPath(entry.Prepared.Role);
                if (NativeProcess.AnyRunning(executable) || !_ownerIdle(entry.Owner))
                {
                    // Example: Apply at 0 s, the owner exits at 10 s, and another copy keeps
                    // running. The first call after 2 minutes drops the ticket.
                    if (DateTime.UtcNow - entry.ApplyRequestedUtc > ExitWait)
                    {
                        _logger.LogWarning("Update {Ticket} dropped: the application kept running.", entry.Prepared.Id);
                        DiscardLocked(entry);
                    }

                    continue;
                }

                // Removed before installing, so a failed install cannot leave behind a ticket that
                // would be installed again.
                _tickets.Remove(entry.Prepared.Id);
                InstallLocked(entry, executable);
            }

            foreach (var launch in _launches.ToArray())
            {
                // A process that has exited by this call is rolled back even if it ran longer than
                // StartupProof, because the running test comes first.
                if (NativeProcess.IsRunning(launch.Process))
                {
                    if (DateTime.UtcNow - launch.StartedUtc < StartupProof) continue;
                    Store.Complete(launch.Applied);
                    _logger.LogInformation("Update {Version} of {Role} confirmed.", launch.Applied.Prepared.Version,
                        launch.Applied.Role);
                }
                else
                {
                    _logger.LogError("Updated {Role} application exited during start-up; rolling back.",
                        launch.Applied.Role);
                    Store.Rollback(launch.Applied);
                    // After rollback, the restored version is started in the owner's session with
                    // the same hidden choice.
                    Restart(launch.Owner, Store.GetFixedApplicationPath(launch.Applied.Role), launch.Hidden);
                }

                // Either outcome ends tracking and releases the process handle.
                _launches.Remove(launch);
                launch.Process.Dispose();
            }
        }
    }

    public void RecoverInterruptedUpdates()
    {
        lock (_gate)
        {
            // Unlike Maintain, this does not wait for the ticket map and launch list to be empty.
            foreach (var role in Store.RecoverInterruptedUpdates(RequireStopped))
                _logger.LogWarning("Interrupted {Role} update was rolled back.", role);
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // A discard failure of one of the listed kinds is logged, and the remaining tickets
            // are still processed. Other exceptions propagate.
            foreach (var entry in _tickets.Values.ToArray())
                try
                {
                    DiscardLocked(entry);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    _logger.LogWarning(error, "Staged update {Ticket} could not be removed.", entry.Prepared.Id);
                }

            // Unconfirmed swaps stay journaled; the next start rolls them back.
            foreach (var launch in _launches) launch.Process.Dispose();
            _launches.Clear();
        }

        return ValueTask.CompletedTask;
    }

    private void InstallLocked(Ticket entry, string executable)
    {
        AppliedPrivilegedUpdate applied;
        try
        {
            // When Store.Apply throws, no Rollback is called. The error is logged and the owner's
            // executable is simply started again.
            applied = Store.Apply(entry.Prepared);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _logger.LogError(error, "Update {Ticket} could not be applied.", entry.Prepared.Id);
            Restart(entry.Owner, executable, entry.RestartHidden);
            return;
        }

        SafeProcessHandle process;
        try
        {
            // Starts the new version in the owner's session as that user, adding --start-hidden
            // when Apply asked for it.
            process = NativeProcess.LaunchInSession(entry.Owner.SessionId, entry.Owner.UserSid, executable,
                entry.RestartHidden ? ["--start-hidden"] : []).Process;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Nobody can prove the new version starts: keep the files the user had.
            _logger.LogError(error, "Updated {Role} application could not be started; rolling back.", applied.Role);
            Store.Rollback(applied);
            Restart(entry.Owner, executable, entry.RestartHidden);
            return;
        }

        // The start time recorded here is what StartupProof is measured from.
        _launches.Add(new Launch(applied, entry.Owner, process, DateTime.UtcNow, entry.RestartHidden));
    }

    private void Restart(NetworkClientIdentity owner, string executable, bool hidden)
    {
        try
        {
            // The process handle is released at once. The restart is not tracked, and any failure
            // is only logged.
            NativeProcess.LaunchInSession(owner.SessionId, owner.UserSid, executable,
                hidden ? ["--start-hidden"] : []).Process.Dispose();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _logger.LogWarning(error, "PelroTro application could not be restarted.");
        }
    }

    private void DiscardLocked(Ticket entry)
    {
        // Removed from the map before the store runs, so the ticket is gone even if Store.Discard
        // throws. Callers already hold _gate.
        _tickets.Remove(entry.Prepared.Id);
        Store.Discard(entry.Prepared);
    }

    /// <summary>
    /// Throws the same message for unknown tickets and for tickets of another owner.
    /// </summary>
    private Ticket Owned(BrokerPeer peer, string ticket) =>
        _tickets.TryGetValue(ticket ?? "", out var entry) && entry.Owner == peer.Owner
            ? entry
            : throw new InvalidOperationException("Update ticket is unknown or belongs to another process.");

    private void RequireStopped(string role)
    {
        // Passed to the store during recovery. Throws while any copy of the role's fixed
        // executable is running.
        if (NativeProcess.AnyRunning(Store.GetFixedApplicationPath(role)))
            throw new InvalidOperationException("Interrupted update recovery waits until the application exits.");
    }

    private static void RequireRole(BrokerPeer peer)
    {
        if (peer.Maintenance || peer.Owner.Role is not (PrivilegedRole.Engineer or PrivilegedRole.Gateway))
            throw new UnauthorizedAccessException("An installed role application is required.");
    }

    /// <summary>
    /// Every non-Engineer role maps to gateway. RequireRole lets only Engineer and Gateway through.
    /// </summary>
    private static string RoleName(PrivilegedRole role) => role == PrivilegedRole.Engineer ? "engineer" : "gateway";

    private sealed class Ticket(BrokerPeer peer, PreparedPrivilegedUpdate prepared, DateTime stagedUtc)
    {
        /// <summary>
        /// The peer itself is kept, not just its identity, so IsAlive can be polled.
        /// </summary>
        public BrokerPeer Peer { get; } = peer;
        public NetworkClientIdentity Owner => Peer.Owner;
        public PreparedPrivilegedUpdate Prepared { get; } = prepared;
        public DateTime StagedUtc { get; } = stagedUtc;
        public bool ApplyRequested { get; set; }
        public bool RestartHidden { get; set; }
        public DateTime ApplyRequestedUtc { get; set; }
    }

    /// <summary>
    /// Hidden is reused when a rolled-back version is restarted.
    /// </summary>
    private sealed record Launch(AppliedPrivilegedUpdate Applied, NetworkClientIdentity Owner,
        SafeProcessHandle Process, DateTime StartedUtc, bool Hidden);
}
