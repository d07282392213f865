/*
 * Chooses which configured server base URI clients use, and switches between them when health
 * probes show one is unreachable. The constructor builds an ordered, de-duplicated endpoint list
 * with the primary first. GetCurrentBaseUriAsync makes the first selection once: it gives the
 * primary a short grace delay, then races every endpoint. HandleTransportFailureAsync,
 * TryRecoverPrimaryAsync and RecheckNetworkAsync later move the selection on request failures,
 * periodic primary checks and network changes. They all serialize on one semaphore, and a shared
 * searching flag with a five-second backoff limits repeated full searches while nothing answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Configuration;

public sealed class ServerEndpointSelector : IServerEndpointSelector, IDisposable
{
    private readonly IReadOnlyList<Uri> _endpoints;
    private readonly IServerHealthProbe _healthProbe;
    private readonly ILogger<ServerEndpointSelector> _logger;
    /// <summary>
    /// One permit, so only one selection or search runs at a time; the fast-path checks of the
    /// volatile flags and CurrentBaseUri happen outside it and are rechecked inside.
    /// </summary>
    private readonly SemaphoreSlim _selectionLock = new(1, 1);
    private readonly bool _autoFailoverEnabled;
    private readonly TimeSpan _primaryPreferenceDelay;
    private readonly TimeSpan _primaryRecoveryInterval;
    private volatile bool _initialized;
    /// <summary>
    /// True while no endpoint has passed a probe; in that state callers only start a full search
    /// over every endpoint, and only once _nextSearchMs has passed.
    /// </summary>
    private volatile bool _searching;
    private Uri _currentBaseUri;
    /// <summary>
    /// Stopwatch timestamp of the last primary recovery probe; null until TryRecoverPrimaryAsync
    /// first probes, so the first recovery check is never throttled.
    /// </summary>
    private long? _lastPrimaryProbe;
    /// <summary>
    /// Environment.TickCount64 value before which no new search starts; it starts at 0, so the
    /// first search is always due.
    /// </summary>
    private long _nextSearchMs;

    public ServerEndpointSelector(IOptions<ServerConnectionOptions> options, IServerHealthProbe healthProbe, ILogger<ServerEndpointSelector> logger)
    {
        var value = options.Value;
        PrimaryBaseUri = Normalize(value.ServerBaseUrl);
        _endpoints = new[] { PrimaryBaseUri }
            .Concat((value.FallbackBaseUrls ?? []).Select(Normalize))
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _currentBaseUri = PrimaryBaseUri;
        _healthProbe = healthProbe;
        _logger = logger;
        // Failover needs at least two distinct endpoints; with only one, every public method
        // returns or keeps the primary without probing.
        _autoFailoverEnabled = value.AutoFailoverEnabled && _endpoints.Count > 1;
        // Out-of-range values are clamped: a 20000 ms setting becomes 10000, and zero or less
        // skips the grace wait during initialization.
        _primaryPreferenceDelay = TimeSpan.FromMilliseconds(Math.Clamp(value.PrimaryPreferenceDelayMs, 0, 10_000));
        // Kept between 15 seconds and one hour, so a setting of 5 acts as 15.
        _primaryRecoveryInterval = TimeSpan.FromSeconds(Math.Clamp(value.PrimaryRecoveryIntervalSeconds, 15, 3_600));
    }

    public Uri PrimaryBaseUri { get; }
    public Uri CurrentBaseUri => Volatile.Read(ref _currentBaseUri);
    /// <summary>
    /// Compares only scheme, host and port, so a different path on the same server still counts as
    /// the primary.
    /// </summary>
    public bool IsFallbackActive => !SameEndpoint(CurrentBaseUri, PrimaryBaseUri);

    /// <summary>
    /// Double-checked initialization: the first caller selects under the lock, and later callers
    /// return the cached endpoint without waiting.
    /// </summary>
    public async Task<Uri> GetCurrentBaseUriAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized)
        {
            return CurrentBaseUri;
        }

        await _selectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return CurrentBaseUri;
            }

            if (!_autoFailoverEnabled)
            {
                _initialized = true;
                return CurrentBaseUri;
            }

            // The linked source lets FindReachableAsync cancel losing probes without cancelling
            // the caller's token.
            using var probesLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var primaryProbe = ProbeAsync(PrimaryBaseUri, probesLifetime.Token);
            if (_primaryPreferenceDelay > TimeSpan.Zero)
            {
                // Gives the primary up to the preference delay to prove healthy; if it answers
                // false or the delay wins, the same running probe joins the race below instead of
                // probing again.
                var firstCompleted = await Task.WhenAny(primaryProbe, Task.Delay(_primaryPreferenceDelay, cancellationToken));
                if (ReferenceEquals(firstCompleted, primaryProbe) && await primaryProbe)
                {
                    Select(PrimaryBaseUri, "initial-primary");
                    _initialized = true;
                    return CurrentBaseUri;
                }
            }

            // Races the running primary probe against all fallbacks; the first healthy answer wins
            // in any order, so after the grace delay a fallback can beat the primary.
            var reachable = await FindReachableAsync(_endpoints.Skip(1), probesLifetime, (PrimaryBaseUri, primaryProbe));
            // When nothing is reachable the selector starts in searching mode; _nextSearchMs is
            // still 0, so the first failure on the current endpoint immediately runs a full
            // search.
            _searching = reachable is null;
            if (reachable is not null)
            {
                Select(reachable, SameEndpoint(reachable, PrimaryBaseUri) ? "initial-primary" : "initial-fallback");
            }
            else
            {
                _logger.LogWarning("No PelroTro endpoint passed the initial health probe; retaining primary endpoint. Primary={Primary}", PrimaryBaseUri);
            }

            _initialized = true;
            return CurrentBaseUri;
        }
        finally
        {
            _selectionLock.Release();
        }
    }

    /// <summary>
    /// Reacts only to failures on the currently selected endpoint; failures for an older endpoint,
    /// or for a URI matching no configured endpoint, return the current one unchanged, so
    /// concurrent failing requests cause one switch.
    /// </summary>
    public async Task<Uri> HandleTransportFailureAsync(Uri failedRequestUri, CancellationToken cancellationToken = default)
    {
        if (!_autoFailoverEnabled || (_searching && !SearchDue))
        {
            return CurrentBaseUri;
        }

        var failedEndpoint = EndpointFor(failedRequestUri);
        if (failedEndpoint is null || !SameEndpoint(failedEndpoint, CurrentBaseUri))
        {
            return CurrentBaseUri;
        }

        await _selectionLock.WaitAsync(cancellationToken);
        try
        {
            // Rechecked under the lock because another caller may have switched endpoints while
            // this one waited.
            if (!SameEndpoint(failedEndpoint, CurrentBaseUri))
            {
                return CurrentBaseUri;
            }

            if (_searching)
            {
                if (SearchDue)
                {
                    await SearchAllAsync(cancellationToken);
                }
                return CurrentBaseUri;
            }

            using var probesLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Probes every endpoint except the one that just failed.
            var reachable = await FindReachableAsync(_endpoints.Where(endpoint => !SameEndpoint(endpoint, failedEndpoint)), probesLifetime);
            if (reachable is not null)
            {
                Select(reachable, "transport-failure");
                return CurrentBaseUri;
            }

            // Searching mode with a postponed deadline makes further failures return at once for
            // five seconds; after that, one failure triggers a search of all endpoints, the failed
            // one included.
            _searching = true;
            PostponeSearch();
            _logger.LogWarning("PelroTro endpoint failed and no healthy alternative was found. Failed={Failed}", failedRequestUri);
            return CurrentBaseUri;
        }
        finally
        {
            _selectionLock.Release();
        }
    }

    public async Task TryRecoverPrimaryAsync(CancellationToken cancellationToken = default)
    {
        // Cheap exit unless a fallback is active or a search is pending; flags are read without
        // the lock and rechecked inside.
        if (!_initialized || !_autoFailoverEnabled || (!_searching && !IsFallbackActive))
        {
            return;
        }

        await _selectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_searching)
            {
                if (SearchDue)
                {
                    await SearchAllAsync(cancellationToken);
                }
                return;
            }
            // Throttles primary checks: with a 60-second interval, a call 30 seconds after the
            // last probe returns without probing.
            if (!IsFallbackActive || (_lastPrimaryProbe is { } last && Stopwatch.GetElapsedTime(last) < _primaryRecoveryInterval))
            {
                return;
            }

            // The timestamp is set before probing, so a failed or slow probe still counts toward
            // the interval.
            _lastPrimaryProbe = Stopwatch.GetTimestamp();
            if (await ProbeAsync(PrimaryBaseUri, cancellationToken))
            {
                Select(PrimaryBaseUri, "primary-recovered");
            }
        }
        finally
        {
            _selectionLock.Release();
        }
    }

    // Network-change handler – unlike the periodic recovery probe this runs
    // immediately and also covers an in-progress endpoint search.
    public async Task RecheckNetworkAsync(CancellationToken cancellationToken = default)
    {
        if (!_initialized || !_autoFailoverEnabled)
        {
            return;
        }

        await _selectionLock.WaitAsync(cancellationToken);
        try
        {
            // Unlike the other paths, the search runs at once here without checking SearchDue.
            if (_searching)
            {
                await SearchAllAsync(cancellationToken);
                return;
            }

            var current = CurrentBaseUri;
            if (await ProbeAsync(current, cancellationToken))
            {
                // The current endpoint answers: stay put.
                return;
            }

            using var probesLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The current endpoint already failed, so only the others are probed; if none answers,
            // RecordSearchResult enters searching mode and postpones the next search.
            var reachable = await FindReachableAsync(_endpoints.Where(endpoint => !SameEndpoint(endpoint, current)), probesLifetime);
            RecordSearchResult(reachable);
        }
        finally
        {
            _selectionLock.Release();
        }
    }

    private async Task SearchAllAsync(CancellationToken cancellationToken)
    {
        using var probesLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var reachable = await FindReachableAsync(_endpoints, probesLifetime);
        RecordSearchResult(reachable);
    }

    // Ends the search on success, otherwise postpones the next attempt.
    private void RecordSearchResult(Uri? reachable)
    {
        if (reachable is not null)
        {
            Select(reachable, "connection-restored");
        }
        else
        {
            PostponeSearch();
        }
        _searching = reachable is null;
    }

    // Rate-limits repeated searches while no endpoint is reachable.
    private bool SearchDue => Environment.TickCount64 >= Volatile.Read(ref _nextSearchMs);
    /// <summary>
    /// Five-second backoff measured on the monotonic tick count, so wall-clock changes don't shift
    /// it.
    /// </summary>
    private void PostponeSearch() => Volatile.Write(ref _nextSearchMs, Environment.TickCount64 + 5000);

    private async Task<Uri?> FindReachableAsync(IEnumerable<Uri> endpoints, CancellationTokenSource probesLifetime, (Uri Endpoint, Task<bool> Probe)? inProgress = null)
    {
        // ToList starts every probe here, at once, rather than lazily inside the loop.
        var probes = endpoints.Select(endpoint => (Endpoint: endpoint, Probe: ProbeAsync(endpoint, probesLifetime.Token))).ToList();
        if (inProgress is { } existing)
        {
            // An already-running probe, the primary's from initialization, is awaited alongside
            // the new ones instead of probing that endpoint twice.
            probes.Insert(0, existing);
        }

        try
        {
            // First reachable wins in any order; total latency is bounded by
            // one probe timeout instead of N sequential ones.
            while (probes.Count > 0)
            {
                var completed = await Task.WhenAny(probes.Select(candidate => candidate.Probe));
                // Reference equality finds which entry finished; removing it leaves only
                // unexamined probes for the next round and for the finally block.
                var index = probes.FindIndex(candidate => ReferenceEquals(candidate.Probe, completed));
                var endpoint = probes[index].Endpoint;
                probes.RemoveAt(index);
                // A faulted or cancelled probe rethrows here, which ends the search with that
                // exception after the finally cancels the rest.
                if (await completed)
                {
                    return endpoint;
                }
            }
            return null;
        }
        finally
        {
            // Cancel probes still in flight but always observe their outcome.
            probesLifetime.Cancel();
            foreach (var (_, probe) in probes)
            {
                _ = probe.ContinueWith(task => task.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
    }

    private async Task<bool> ProbeAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        var healthy = await _healthProbe.IsHealthyAsync(endpoint, cancellationToken);
        _logger.LogInformation("PelroTro endpoint probe completed. Endpoint={Endpoint}; Healthy={Healthy}", endpoint, healthy);
        return healthy;
    }

    private void Select(Uri endpoint, string reason)
    {
        var previous = CurrentBaseUri;
        // Pairs with the Volatile.Read in CurrentBaseUri, so lock-free readers see the new
        // endpoint.
        Volatile.Write(ref _currentBaseUri, endpoint);
        _logger.LogWarning(
            "PelroTro endpoint selected. Previous={Previous}; Current={Current}; IsFallback={IsFallback}; Reason={Reason}",
            previous,
            endpoint,
            !SameEndpoint(endpoint, PrimaryBaseUri),
            reason);
    }

    private Uri? EndpointFor(Uri requestUri)
    {
        var scheme = requestUri.Scheme switch
        {
            "ws" => "http",
            "wss" => "https",
            _ => requestUri.Scheme
        };

        return _endpoints.FirstOrDefault(endpoint =>
            string.Equals(endpoint.Scheme, scheme, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(endpoint.Host, requestUri.Host, StringComparison.OrdinalIgnoreCase) &&
            endpoint.Port == requestUri.Port);
    }

    private static bool SameEndpoint(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port;

    private static Uri Normalize(string? value)
    {
        // Empty or whitespace settings use a local default; the trailing slash makes relative
        // paths combine under the base path instead of replacing its last segment, and a
        // non-absolute value makes new Uri throw.
        var normalized = string.IsNullOrWhiteSpace(value) ? "http://localhost:8080" : value.Trim();
        if (!normalized.EndsWith("/", StringComparison.Ordinal))
        {
            normalized += "/";
        }
        return new Uri(normalized, UriKind.Absolute);
    }

    public void Dispose() => _selectionLock.Dispose();
}
