/*
 * Keeps, per session, the access permit last accepted from the server and answers whether the
 * session, its packets and its equipment addresses are allowed now. Permits arrive through
 * AcceptServerSessions or AcceptServerPermit, are validated, and are stored in an Entry whose
 * lifetime token a timer cancels after at most 120 seconds unless a newer permit renews it.
 * Queries take the same lock and count an entry only while its token is live, its permit is
 * Working and its duration has not run out. Sessions stopped locally are remembered in memory and
 * as marker files and are refused from then on. When the store is disabled, sessions get tokens
 * that only a local stop or disposal cancels.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Protocol.Sessions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;

namespace PelroTro.Transport.Sessions;

public sealed class GatewayAccessPermitStore : IDisposable
{
    /// <summary>
    /// A token that is already cancelled, handed out for refused sessions so their work stops at
    /// once.
    /// </summary>
    private static readonly CancellationToken Denied = new(true);
    private readonly IOptions<AccessLevelOptions> options; private readonly ILogger<GatewayAccessPermitStore>? logger; private readonly TimeProvider _time;
    /// <summary>
    /// Every collection here is read and written only under _sync. _lastRevisions and
    /// _lastServerTimes outlive revoked entries, so an older permit cannot bring a session back.
    /// </summary>
    private readonly object _sync = new(); private readonly Dictionary<Guid, Entry> _entries = []; private readonly Dictionary<Guid, DateTimeOffset> _lastServerTimes = []; private readonly Dictionary<Guid, long> _lastRevisions = []; private readonly Dictionary<Guid, string> _terminalReasons = []; private readonly Dictionary<Guid, CancellationTokenSource> _unmeteredSessions = []; private readonly string? _stoppedDirectory; private readonly HashSet<Guid> _locallyStopped;
    /// <summary>
    /// Without both runtime paths and a path builder there is no directory, and local stops are
    /// kept in memory only.
    /// </summary>
    public GatewayAccessPermitStore(IOptions<AccessLevelOptions> options, TimeProvider? timeProvider = null, IOptions<RuntimePathsOptions>? runtimePaths = null, RuntimePathBuilder? pathBuilder = null, ILogger<GatewayAccessPermitStore>? logger = null) => (this.options, this.logger, _time, _stoppedDirectory, _locallyStopped) = (options, logger, timeProvider ?? TimeProvider.System, StoppedDirectory(runtimePaths, pathBuilder), LoadStoppedSessions(StoppedDirectory(runtimePaths, pathBuilder), logger));
    static string? StoppedDirectory(IOptions<RuntimePathsOptions>? runtimePaths, RuntimePathBuilder? pathBuilder) => runtimePaths == null || pathBuilder == null ? null : Path.Combine(pathBuilder.Build(runtimePaths.Value).BaseDirectory, "locally-ended-sessions");
    static HashSet<Guid> LoadStoppedSessions(string? directory, ILogger? logger)
    {
        HashSet<Guid> result = [];
        if (directory == null || !Directory.Exists(directory)) return result;
        try
        {
            // Marker files last written more than seven days ago are deleted instead of loaded, so
            // a local stop survives restarts for about a week.
            DateTime cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (string file in Directory.EnumerateFiles(directory))
            {
                // Only files named by a 32-hex-digit Guid count; other files are skipped.
                if (!Guid.TryParseExact(Path.GetFileName(file), "N", out Guid id)) continue;
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); else result.Add(id);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { logger?.LogWarning(exception, "Could not read locally ended sessions."); }
        // After an IO or access error the sessions read before it are still returned.
        return result;
    }
    public bool Enabled => options.Value.Enabled;
    /// <summary>
    /// The server list is taken as complete: any stored entry not among this gateway's Active
    /// sessions is revoked with ACCESS_REVOKED.
    /// </summary>
    public void AcceptServerSessions(string gatewayId, IReadOnlyList<GatewaySessionDto> sessions, TimeSpan requestElapsed = default) { if (!Enabled) return; lock (_sync) { HashSet<Guid> present = []; foreach (GatewaySessionDto session in sessions.Where(x => x.State == PelroTro.Core.Sessions.SessionState.Active && x.GatewayId == gatewayId)) { present.Add(session.SessionId); AcceptLocked(session.SessionId, gatewayId, session.MasterDeviceId, session.AccessPermit, requestElapsed); } foreach (Guid id in _entries.Keys.Where(id => !present.Contains(id)).ToArray()) RevokeLocked(id, "ACCESS_REVOKED"); } }
    /// <summary>
    /// No request time is subtracted here, since TimeSpan.Zero is passed.
    /// </summary>
    public void AcceptServerPermit(Guid sessionId, string gatewayId, string engineerDeviceId, AccessPermitDto? permit) { if (!Enabled) return; lock (_sync) AcceptLocked(sessionId, gatewayId, engineerDeviceId, permit, TimeSpan.Zero); }
    void AcceptLocked(Guid sessionId, string gatewayId, string engineerDeviceId, AccessPermitDto? permit, TimeSpan requestElapsed)
    {
        // A locally stopped session is never re-admitted, and no reason is recorded.
        if (_locallyStopped.Contains(sessionId)) return;
        // A mismatched session, gateway or engineer device, an expired permit, over 4096 addresses
        // or an unknown level revokes the session as ACCESS_PERMIT_INVALID.
        if (permit == null || permit.ContractVersion != 1 || !Guid.TryParse(permit.SessionId, out Guid sid) || sid != sessionId || permit.GatewayId != gatewayId || string.IsNullOrWhiteSpace(permit.EngineerDeviceId) || permit.EngineerDeviceId != engineerDeviceId || permit.ExpiresAt <= permit.ServerNow || permit.MaxEquipmentIps < 0 || permit.Revision <= 0 || permit.EquipmentIps == null || permit.EquipmentIps.Length > 4096 || permit.Level is not ("Free" or "Plus" or "Full" or "Test")) { RevokeLocked(sessionId, "ACCESS_PERMIT_INVALID"); return; }
        // Free must allow exactly two equipment addresses and every other level must carry 0,
        // which the packet and address checks treat as no limit.
        if ((permit.Level == "Free" && permit.MaxEquipmentIps != 2) || (permit.Level != "Free" && permit.MaxEquipmentIps != 0)) { RevokeLocked(sessionId, "ACCESS_PERMIT_INVALID"); return; }
        HashSet<IPAddress> ips = [];
        // Duplicates collapse in the set, so a Free permit listing one address three times passes;
        // a single bad address rejects the whole permit.
        foreach (string value in permit.EquipmentIps) if (!TryEquipmentIp(value, out IPAddress? ip)) { RevokeLocked(sessionId, "ACCESS_PERMIT_INVALID"); return; } else ips.Add(ip!); if (permit.MaxEquipmentIps > 0 && ips.Count > permit.MaxEquipmentIps) { RevokeLocked(sessionId, "ACCESS_PERMIT_INVALID"); return; }
        // The earlier of grace deadline and expiry becomes the deadline.
        DateTimeOffset deadline = permit.GraceDeadline is { } grace && grace < permit.ExpiresAt ? grace : permit.ExpiresAt;
        // Time left on the server clock becomes a local duration minus the round trip; ExpiresAt
        // 60 s after ServerNow with 2 s elapsed gives 58 s.
        TimeSpan duration = deadline - permit.ServerNow - (requestElapsed > TimeSpan.Zero ? requestElapsed : TimeSpan.Zero);
        // Capped at 120 s, so an entry lapses unless renewed within two minutes, however long the
        // permit runs.
        duration = duration > TimeSpan.FromSeconds(120) ? TimeSpan.FromSeconds(120) : duration;
        if (duration <= TimeSpan.Zero) { RevokeLocked(sessionId, "ACCESS_REVOKED"); return; }
        if (permit.Revision > 0)
        {
            // A revision not above the last accepted one is ignored and the current entry kept, so
            // a delayed older response cannot roll state back.
            if (_lastRevisions.TryGetValue(sessionId, out long lastRevision) && permit.Revision <= lastRevision) return;
            _lastRevisions[sessionId] = permit.Revision;
        }
        else if (_lastRevisions.ContainsKey(sessionId) || (_lastServerTimes.TryGetValue(sessionId, out DateTimeOffset lastLegacyTime) && permit.ServerNow <= lastLegacyTime)) return;
        _lastServerTimes[sessionId] = permit.ServerNow; _terminalReasons.Remove(sessionId);
        // A change from Working to not Working drops the old entry and cancels its token; the new
        // permit is then stored as a fresh entry below.
        if (_entries.TryGetValue(sessionId, out Entry? current) && current.Permit.Working && !permit.Working) RevokeLocked(sessionId, "ACCESS_REVOKED");
        // A live entry is updated in place and its timer restarted, so tokens already handed out
        // stay valid; an entry whose token already fired is replaced.
        if (_entries.TryGetValue(sessionId, out Entry? active)) { if (active.Lifetime.IsCancellationRequested) RevokeLocked(sessionId, "ACCESS_REVOKED"); else { _terminalReasons.Remove(sessionId); active.Permit = permit; active.Ips = ips; active.ConfirmedAt = _time.GetTimestamp(); active.Duration = duration; active.Timer.Change(duration, Timeout.InfiniteTimeSpan); return; } }
        _terminalReasons.Remove(sessionId);
        Entry entry = new(permit, ips, _time.GetTimestamp(), duration);
        // The timer only cancels the token; the entry stays in the dictionary until it is revoked
        // or replaced.
        entry.Timer = _time.CreateTimer(_ => entry.Lifetime.Cancel(), null, duration, Timeout.InfiniteTimeSpan);
        _entries[sessionId] = entry;
    }
    /// <summary>
    /// When enabled, callers get the active entry's token or Denied; when disabled, one token per
    /// session is created on demand and cancelled only by StopLocally or Dispose.
    /// </summary>
    public CancellationToken SessionToken(Guid sessionId) { lock (_sync) { if (_locallyStopped.Contains(sessionId)) return Denied; if (Enabled) return TryActiveLocked(sessionId, out Entry? entry) ? entry!.Lifetime.Token : Denied; if (!_unmeteredSessions.TryGetValue(sessionId, out CancellationTokenSource? source)) _unmeteredSessions[sessionId] = source = new(); return source.Token; } }
    public bool IsSessionAllowed(Guid sessionId) { lock (_sync) return !_locallyStopped.Contains(sessionId) && (!Enabled || TryActiveLocked(sessionId, out _)); }
    public bool IsLocallyStopped(Guid sessionId) { lock (_sync) return _locallyStopped.Contains(sessionId); }
    /// <summary>
    /// A repeat call returns at once because the set already holds the id. The marker file is
    /// empty; its name and write time are all LoadStoppedSessions reads, and a write failure is
    /// only logged.
    /// </summary>
    public void StopLocally(Guid sessionId) { lock (_sync) { if (!_locallyStopped.Add(sessionId)) return; RevokeLocked(sessionId, "LOCAL_SESSION_END"); if (_unmeteredSessions.Remove(sessionId, out CancellationTokenSource? source)) source.Cancel(); if (_stoppedDirectory == null) return; try { Directory.CreateDirectory(_stoppedDirectory); File.WriteAllText(Path.Combine(_stoppedDirectory, sessionId.ToString("N")), string.Empty); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { logger?.LogWarning(exception, "Could not save the locally ended session."); } } }
    /// <summary>
    /// Checks run in order: recorded reason, no entry, not Working, still in time, then grace; a
    /// grace 30 s after ServerNow and 40 s elapsed gives FREE_GRACE_EXPIRED.
    /// </summary>
    public string TerminationReason(Guid sessionId) { lock (_sync) { if (_terminalReasons.TryGetValue(sessionId, out string? reason)) return reason; if (!_entries.TryGetValue(sessionId, out Entry? entry)) return "ACCESS_PERMIT_MISSING"; if (!entry.Permit.Working) return "ACCESS_SESSION_PENDING"; if (_time.GetElapsedTime(entry.ConfirmedAt) < entry.Duration) return "ACCESS_AUTHORITY_ACTIVE"; return entry.Permit.GraceDeadline is { } grace && grace <= entry.Permit.ExpiresAt && _time.GetElapsedTime(entry.ConfirmedAt) >= grace - entry.Permit.ServerNow ? "FREE_GRACE_EXPIRED" : "ACCESS_AUTHORITY_EXPIRED"; } }
    /// <summary>
    /// The copy's ExpiresAt is ServerNow plus the locally measured time left; a 60 s duration
    /// confirmed 20 s ago gives ServerNow plus 40 s.
    /// </summary>
    public AccessPermitDto? CurrentPermit(Guid sessionId) { lock (_sync) { return TryActiveLocked(sessionId, out Entry? entry) ? entry!.Permit with { ExpiresAt = entry.Permit.ServerNow + (entry.Duration - _time.GetElapsedTime(entry.ConfirmedAt)) } : null; } }
    /// <summary>
    /// When enabled the packet must parse as IPv4; traffic toward equipment is judged by
    /// destination, the reverse by source, and a limit of 0 allows any address.
    /// </summary>
    public bool IsPacketAllowed(Guid sessionId, byte[] packet, bool toEquipment) { lock (_sync) { if (!Enabled) return !_locallyStopped.Contains(sessionId); if (!TryActiveLocked(sessionId, out Entry? entry) || !IpPacketInspector.TryReadIpv4(packet, out Ipv4PacketInfo info)) return false; return entry!.Permit.MaxEquipmentIps == 0 || entry.Ips.Contains(toEquipment ? info.Destination : info.Source); } }
    public bool IsEquipmentAllowed(Guid sessionId, string address) { lock (_sync) { if (!Enabled) return !_locallyStopped.Contains(sessionId); return TryActiveLocked(sessionId, out Entry? entry) && TryEquipmentIp(address, out IPAddress? ip) && (entry!.Permit.MaxEquipmentIps == 0 || entry.Ips.Contains(ip!)); } }
    /// <summary>
    /// An entry found past its duration has its token cancelled here, so a timer that has not fired
    /// yet cannot leave the token running.
    /// </summary>
    bool TryActiveLocked(Guid id, out Entry? entry) { if (!_entries.TryGetValue(id, out entry)) return false; if (entry.Lifetime.IsCancellationRequested) return false; if (!entry.Permit.Working) return false; if (_time.GetElapsedTime(entry.ConfirmedAt) < entry.Duration) return true; entry.Lifetime.Cancel(); return false; }
    /// <summary>
    /// Only IPv4 written exactly in canonical form passes, so "10.1" fails the round-trip compare;
    /// first octet 0, 127 or 224 and up is refused.
    /// </summary>
    public static bool TryEquipmentIp(string? value, out IPAddress? address) { address = null; if (value == null || value.Length > 15 || !IPAddress.TryParse(value, out IPAddress? ipv4) || ipv4.AddressFamily != AddressFamily.InterNetwork || ipv4.ToString() != value) return false; byte[] b = ipv4.GetAddressBytes(); if (b[0] is 0 or 127 || b[0] >= 224 || ipv4.Equals(IPAddress.Broadcast)) return false; address = ipv4; return true; }
    /// <summary>
    /// The reason is recorded even with no entry, so TerminationReason can report it.
    /// </summary>
    void RevokeLocked(Guid id, string reason = "ACCESS_REVOKED") { _terminalReasons[id] = reason; if (!_entries.Remove(id, out Entry? removed)) return; removed.Timer.Dispose(); removed.Lifetime.Cancel(); }
    /// <summary>
    /// The stopped set and marker files are kept; only entries and unmetered tokens are ended.
    /// </summary>
    public void Dispose() { lock (_sync) { foreach (Guid id in _entries.Keys.ToArray()) RevokeLocked(id, "APPLICATION_SHUTDOWN"); foreach (CancellationTokenSource source in _unmeteredSessions.Values) source.Cancel(); _unmeteredSessions.Clear(); } }
    /// <summary>
    /// Mutable per-session state, changed only under the store's lock; ConfirmedAt is a
    /// TimeProvider timestamp, and Timer is set right after construction because its callback needs
    /// the entry.
    /// </summary>
    private sealed class Entry
    {
        public Entry(AccessPermitDto permit, HashSet<IPAddress> ips, long confirmedAt, TimeSpan duration) { Permit = permit; Ips = ips; ConfirmedAt = confirmedAt; Duration = duration; }
        public AccessPermitDto Permit; public HashSet<IPAddress> Ips; public long ConfirmedAt; public TimeSpan Duration; public CancellationTokenSource Lifetime { get; } = new(); public ITimer Timer = null!;
    }
}
