/*
 * Wraps an inner handler to log HTTP traffic at bounded volume: requests are grouped into coarse
 * routes, and the first request per route in each 60-second window gets a full trace, with window
 * times shared by all handler instances through a static lock-guarded map. Unsampled requests
 * still log non-success responses and exceptions under a separate trace carrying the request
 * trace's Id. Each logged response also carries an estimate of the offset between the server's
 * Date header and local time.
 */
using System.Diagnostics;
using PelroTro.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Configuration;

/// <summary>Diagnostic HTTP handler that traces requests, sampled once per minute per route.</summary>
public sealed class DiagnosticHttpHandler(HttpMessageHandler inner, ILogger logger) : DelegatingHandler(inner)
{
    private static readonly object Gate = new();
    /// <summary>
    /// Last sample time in Stopwatch ticks per route; static, so every handler instance in the
    /// process shares the sampling windows.
    /// </summary>
    private static readonly Dictionary<string, long> Samples = [];
    public static string Route(Uri? uri)
    {
        var parts = (uri?.AbsolutePath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        string[] known = ["screen", "sftp", "rdp", "sessions", "gateway", "master", "commands", "overlay", "desktop",
            "devices", "sites", "diagnostics", "updates", "auth", "health", "control"];
        // Takes the first path segment after an optional leading api segment and keeps it only if
        // listed. Example: /api/sessions/42 gives sessions, while /ws/rdp gives ws, which is
        // unlisted, so other.
        var route = parts.Skip(parts.FirstOrDefault() == "api" ? 1 : 0).FirstOrDefault() ?? "";
        return known.Contains(route) ? route : "other";
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var route = Route(request.RequestUri);
        var now = Stopwatch.GetTimestamp();
        var utc = DateTimeOffset.UtcNow;
        bool sampled;
        lock (Gate)
        {
            // A route is sampled when it has no entry or its last sample is at least 60 seconds
            // old; recording under the lock lets one concurrent request take each window.
            sampled = !Samples.TryGetValue(route, out var last) || Stopwatch.GetElapsedTime(last, now).TotalSeconds >= 60;
            if (sampled) Samples[route] = now;
        }
        // An unsampled request gets this trace with a null logger; its Id still links the separate
        // failure traces below.
        using var trace = new PelroTro.Diagnostics.Diagnostics.OperationTrace(sampled ? logger : null, "http." + route);
        trace.Stage("request");
        try
        {
            var response = await base.SendAsync(request, token).ConfigureAwait(false);
            var elapsedMs = Stopwatch.GetElapsedTime(now).TotalMilliseconds;
            var outcome = new
            {
                Method = request.Method.Method,
                StatusCode = (int)response.StatusCode,
                ElapsedMilliseconds = elapsedMs,
                ServerDate = response.Headers.Date,
                ServerSkewMilliseconds = response.Headers.Date is { } serverDate
                    ? (serverDate - utc).TotalMilliseconds - elapsedMs : (double?)null,
                SkewUncertaintyMilliseconds = response.Headers.Date is { } boundary
                    ? (boundary - utc).TotalMilliseconds + 1000 : (double?)null,
            };
            if (sampled) trace.Event("response", outcome);
            else if (!response.IsSuccessStatusCode)
                new PelroTro.Diagnostics.Diagnostics.OperationTrace(logger, "http." + route, trace.Id)
                .Event("response.failed", outcome);
            return response;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged whether the request was sampled
            // or not, then rethrown unchanged.
            new PelroTro.Diagnostics.Diagnostics.OperationTrace(logger, "http." + route, trace.Id).Event("request.failed",
                new
                {
                    ms = Stopwatch.GetElapsedTime(now).TotalMilliseconds,
                    cancellationRequested = token.IsCancellationRequested,
                    exception = PelroTro.Diagnostics.Diagnostics.OperationTrace.ExceptionDetails(ex)
                });
            throw;
        }
    }
}
