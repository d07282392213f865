/*
 * Describes one registration HTTP step: stage, endpoint origin, outcome, timing, status, attempt
 * and retry flags. Metadata flattens it into a dictionary. Two AsyncLocal slots hold the
 * correlation id and the caller's token for the current async flow. BeginCorrelation sets both,
 * and disposing its scope restores them.
 */
using System.Threading;

namespace PelroTro.Transport.Configuration;

/// <summary>Bounded diagnostic for device registration; query/user info are never retained as endpoint identity.</summary>
public sealed record RegistrationHttpDiagnostic(
    string? CorrelationId,
    string Stage,
    string? EndpointOrigin,
    string Outcome,
    double DurationMs,
    int? HttpStatus,
    int Attempt,
    bool Retry,
    bool Transient,
    bool CallerCancelled,
    DateTimeOffset? RetryAfterUtc = null)
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations, and values set inside a child flow do not
    /// leak back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> Current = new();
    private static readonly AsyncLocal<CancellationToken?> Caller = new();
    internal static readonly HttpRequestOptionsKey<CancellationToken> CallerCancellationKey = new("PelroTro.RegistrationCallerCancellation");
    public static string? CurrentCorrelationId => Current.Value;

    /// <summary>True only while the caller's original cancellation token is currently cancelled.</summary>
    public static bool? CurrentCallerCancelled => Caller.Value?.IsCancellationRequested;

    /// <summary>
    /// Nested scopes must be disposed innermost first; each Dispose puts back the values captured
    /// when that scope began.
    /// </summary>
    internal static IDisposable BeginCorrelation(string id, CancellationToken caller)
    {
        var previous = Current.Value;
        var previousCaller = Caller.Value;
        Current.Value = id;
        Caller.Value = caller;
        return new Scope(() => { Current.Value = previous; Caller.Value = previousCaller; });
    }

    public static string Origin(Uri target) => new UriBuilder(target)
    {
        Path = "/", Query = "", Fragment = "", UserName = "", Password = ""
    }.Uri.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// DurationMs is rounded to two decimals here, so 12.3456 is logged as 12.35.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Metadata() => new Dictionary<string, object?>
    {
        ["correlationId"] = CorrelationId,
        ["stage"] = Stage,
        ["endpointOrigin"] = EndpointOrigin,
        ["outcome"] = Outcome,
        ["durationMs"] = Math.Round(DurationMs, 2),
        ["httpStatus"] = HttpStatus,
        ["attempt"] = Attempt,
        ["retry"] = Retry,
        ["transient"] = Transient,
        ["callerCancelled"] = CallerCancelled,
        ["retryAfterUtc"] = RetryAfterUtc
    };

    private sealed class Scope(Action restore) : IDisposable { public void Dispose() => restore(); }
}
