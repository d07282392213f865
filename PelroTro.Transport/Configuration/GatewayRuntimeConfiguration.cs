/*
 * Holds the gateway's live options in memory, seeded from IOptions, and lets saved local settings
 * be applied at runtime. It also tracks a single outstanding network request. All shared state is
 * read and written under one lock. Current and Apply hand out clones, so callers cannot mutate the
 * stored options, and Changed and NetworkRequestChanged are raised outside the lock.
 * RequestNetwork records the session, a fresh request id and, when an engineer device and LAN
 * interface are known, the adapter choice. ConfirmNetwork later stores that choice as a 24-hour
 * preference keyed by device and route set, and GetRememberedAdapter returns it.
 */
using System.Linq;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

public sealed class GatewayRuntimeConfiguration(IOptions<GatewayOptions> options, TimeProvider? timeProvider = null)
    : IGatewayRuntimeConfiguration, IGatewayNetworkActivation
{
    private static readonly TimeSpan AdapterPreferenceLifetime = TimeSpan.FromHours(24);
    private readonly object _syncRoot = new();
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Remembered adapter per engineer device identity and route key, with the time it was last
    /// confirmed. Keys compare case-sensitively. Expired entries are pruned lazily on confirm and
    /// on lookup rather than by a timer.
    /// </summary>
    private readonly Dictionary<(string Identity, string Route), (string AdapterId, DateTimeOffset LastVerifiedAt)>
        _adapterPreferences = [];
    /// <summary>
    /// The injected value is cloned, so later changes to that options object do not reach the
    /// running state.
    /// </summary>
    private GatewayOptions _current = Clone(options.Value);
    private Guid? _networkSessionId;
    private Guid? _networkRequestId;
    // Adapter choice captured when the network is requested; it is remembered only if
    // route and adapter are unchanged when the request is confirmed.
    private (string Identity, string RouteKey, string AdapterId)? _requestedAdapter;

    public event EventHandler? Changed;
    public event EventHandler? NetworkRequestChanged;
    public GatewayOptions Current { get { lock (_syncRoot) return Clone(_current); } }

    public bool IsNetworkRequested(Guid sessionId) => GetNetworkRequestId(sessionId) is not null;

    public bool IsNetworkRequestKnown(Guid sessionId)
    {
        // Known only means the session matches. After ClearNetworkRequest the session id is kept
        // but the request id is null, so this returns true while IsNetworkRequested returns false.
        lock (_syncRoot)
            return sessionId != Guid.Empty && _networkSessionId == sessionId;
    }

    public Guid? GetNetworkRequestId(Guid sessionId)
    {
        lock (_syncRoot)
            return sessionId != Guid.Empty && _networkSessionId == sessionId ? _networkRequestId : null;
    }

    public void RequestNetwork(Guid sessionId, string? engineerDeviceId = null)
    {
        if (sessionId == Guid.Empty) throw new ArgumentException("A live session is required.", nameof(sessionId));
        lock (_syncRoot)
        {
            _networkSessionId = sessionId;
            _networkRequestId = Guid.NewGuid();
            // The adapter is captured only when both a device id and a LAN interface are set;
            // otherwise this request can never confirm a preference. The route key is taken now so
            // ConfirmNetwork can detect route changes made in between.
            _requestedAdapter = !string.IsNullOrWhiteSpace(engineerDeviceId) &&
                                !string.IsNullOrWhiteSpace(_current.LanInterfaceId)
                ? (engineerDeviceId,
                    RouteKey(GatewayPublishedRoutes.Get(_current)),
                    _current.LanInterfaceId)
                : null;
        }
        NetworkRequestChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearNetworkRequest()
    {
        lock (_syncRoot)
        {
            // The session id is deliberately left in place, so a later RequestNetwork for the same
            // session simply issues a new request id.
            _networkRequestId = null;
            _requestedAdapter = null;
        }
        NetworkRequestChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ConfirmNetwork(Guid sessionId, Guid requestId)
    {
        lock (_syncRoot)
        {
            // Each mismatch returns silently without error. That covers a stale session or request
            // id, no captured adapter, or an adapter or route set changed by Apply since
            // RequestNetwork. Adapter ids compare case-insensitively; route keys compare exactly.
            if (_networkSessionId != sessionId || _networkRequestId != requestId ||
                _requestedAdapter is not { } requested ||
                !string.Equals(requested.AdapterId, _current.LanInterfaceId,
                    StringComparison.OrdinalIgnoreCase) ||
                requested.RouteKey != RouteKey(GatewayPublishedRoutes.Get(_current))) return;
            // Confirming the same device and routes again overwrites the entry with a new
            // timestamp, restarting its 24-hour lifetime.
            var now = _time.GetUtcNow();
            PruneAdapterPreferences(now);
            _adapterPreferences[(requested.Identity, requested.RouteKey)] =
                (requested.AdapterId, now);
        }
    }

    public string? GetRememberedAdapter(string engineerDeviceId, IReadOnlyList<string> routes)
    {
        lock (_syncRoot)
        {
            PruneAdapterPreferences(_time.GetUtcNow());
            // The caller's routes go through RouteKey, so their order and duplicates do not affect
            // the lookup.
            return _adapterPreferences.TryGetValue((engineerDeviceId, RouteKey(routes)), out var adapter)
                ? adapter.AdapterId
                : null;
        }
    }

    private void PruneAdapterPreferences(DateTimeOffset now)
    {
        // Keys are copied with ToArray before removal, because a Dictionary cannot be modified
        // while it is being enumerated. Comparing with strictly greater-than keeps an entry that
        // is exactly 24 hours old.
        foreach (var key in _adapterPreferences
                     .Where(item => now - item.Value.LastVerifiedAt > AdapterPreferenceLifetime)
                     .Select(item => item.Key)
                     .ToArray())
        {
            _adapterPreferences.Remove(key);
        }
    }

    /// <summary>
    /// Each route is normalized, exact duplicates are removed, and the rest are sorted ordinally
    /// and joined with ';'. For example, [b, a, b] and [a, b] both give the key "a;b". Unlike
    /// Apply, routes here are not trimmed and duplicates are compared case-sensitively.
    /// </summary>
    private static string RouteKey(IEnumerable<string> routes)
        => string.Join(';', routes
            .Select(route => PublishedRouteInput.TryNormalize(route, out var normalized, out _)
                ? normalized
                : route)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal));

    public GatewayOptions Apply(GatewayLocalSettings settings)
    {
        GatewayOptions next;
        lock (_syncRoot)
        {
            // Changes are built on a clone and stored as a further clone, so the returned object
            // belongs to the caller and cannot alter _current.
            next = Clone(_current);
            if (!string.IsNullOrWhiteSpace(settings.GatewayObjectName))
                next.GatewayObjectName = settings.GatewayObjectName.Trim();
            if (settings.PublishedSubnet is not null)
                next.PublishedSubnet = PublishedRouteInput.TryNormalize(settings.PublishedSubnet, out var published, out _)
                    ? published
                    : settings.PublishedSubnet.Trim();
            if (settings.PublishedSubnets is not null)
            {
                next.PublishedSubnets = settings.PublishedSubnets
                    .Where(route => !string.IsNullOrWhiteSpace(route))
                    .Select(route => PublishedRouteInput.TryNormalize(route, out var normalized, out _)
                        ? normalized
                        : route.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                next.PublishedSubnet = next.PublishedSubnets.FirstOrDefault() ?? next.PublishedSubnet;
            }
            // Unlike PostConfigure, when no traffic flags are saved at all, both current values
            // stay as they are, whatever discovery was set to.
            if (settings.AllowBroadcastTraffic is not null || settings.AllowMulticastTraffic is not null)
            {
                if (settings.AllowBroadcastTraffic is not null)
                    next.AllowBroadcastTraffic = settings.AllowBroadcastTraffic.Value;
                if (settings.AllowMulticastTraffic is not null)
                    next.AllowMulticastTraffic = settings.AllowMulticastTraffic.Value;
            }
            else if (settings.AllowDiscoveryTraffic is not null)
            {
                next.AllowBroadcastTraffic = settings.AllowDiscoveryTraffic.Value;
                next.AllowMulticastTraffic = settings.AllowDiscoveryTraffic.Value;
            }

            next.AllowDiscoveryTraffic =
                next.AllowBroadcastTraffic || next.AllowMulticastTraffic;
            if (settings.LanProbeTarget is not null)
                next.LanProbeTarget = settings.LanProbeTarget.Trim();
            if (settings.LanInterfaceId is not null)
                next.LanInterfaceId = settings.LanInterfaceId.Trim();
            if (settings.LanTemporaryAddress is not null)
                next.LanTemporaryAddress = settings.LanTemporaryAddress.Trim();
            if (settings.LanTemporaryPrefixLength is not null)
                next.LanTemporaryPrefixLength = Math.Clamp(settings.LanTemporaryPrefixLength.Value, 1, 32);
            _current = Clone(next);
        }
        // Raised after the lock is released and after _current is replaced, so handlers that read
        // Current see the new options.
        Changed?.Invoke(this, EventArgs.Empty);
        return next;
    }

    /// <summary>
    /// The subnet list, the service list and each PublishedServiceOptions are copied into new
    /// instances. This means no mutable list or service object is shared between the clone and its
    /// source.
    /// </summary>
    private static GatewayOptions Clone(GatewayOptions source) => new()
    {
        GatewayId = source.GatewayId,
        GatewayObjectName = source.GatewayObjectName,
        GatewayDisplayId = source.GatewayDisplayId,
        PairingCode = source.PairingCode,
        PublishedSubnet = source.PublishedSubnet,
        PublishedSubnets = source.PublishedSubnets.ToList(),
        AllowDiscoveryTraffic = source.AllowDiscoveryTraffic,
        AllowBroadcastTraffic = source.AllowBroadcastTraffic,
        AllowMulticastTraffic = source.AllowMulticastTraffic,
        LanProbeTarget = source.LanProbeTarget,
        LanInterfaceId = source.LanInterfaceId,
        LanTemporaryAddress = source.LanTemporaryAddress,
        LanTemporaryPrefixLength = source.LanTemporaryPrefixLength,
        PublishedServices = source.PublishedServices.Select(service => new PublishedServiceOptions
        {
            Name = service.Name,
            Host = service.Host,
            Port = service.Port,
            Protocol = service.Protocol
        }).ToList()
    };
}
