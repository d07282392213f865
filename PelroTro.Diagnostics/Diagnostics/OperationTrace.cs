using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>
/// Trace of one operation: start, stages, events, failure or cancellation, and its end with
/// elapsed time and outcome. Each record is one "Diagnostic {json}" log line carrying the
/// process run id and a process-wide sequence, so a support package can order and correlate
/// records (see SupportPackageAnalyzer). A trace with no logger keeps its state but writes nothing.
/// </summary>
public sealed class OperationTrace : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names; null fields are omitted, so unset ids, cause and failure
    /// class simply do not appear in a record.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// New random key each process, so OpaqueRef values can be matched within one run but not
    /// across runs.
    /// </summary>
    private static readonly byte[] OpaqueKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, but a value set in a child flow
    /// does not flow back to the parent.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentAction = new();
    /// <summary>
    /// Shared by every trace; see NextSequence.
    /// </summary>
    private static long _sequence;

    private readonly ILogger? _logger;
    private readonly object _gate = new();
    private readonly long _startedAt = Stopwatch.GetTimestamp();
    private readonly string _component;
    private readonly string? _sessionId, _jobId, _attemptId, _actionId, _actor, _resumeGenerationId, _module, _role;
    private readonly string? _previousAction;
    private string? _channelId, _fileRef, _lastSuccessfulStage, _outcome;
    private bool _disposed;

    public OperationTrace(
        ILogger? logger,
        string component,
        string? operationId = null,
        string? sessionId = null,
        string? channelId = null,
        string? jobId = null,
        string? attemptId = null,
        string? clientActionId = null,
        string? actor = null,
        string? ResumeGenerationId = null,
        string? module = null,
        string? role = null,
        string? mode = null)
    {
        _logger = logger;
        _component = component;
        // A null or whitespace id is replaced by a fresh 32-hex-digit GUID.
        Id = string.IsNullOrWhiteSpace(operationId) ? Guid.NewGuid().ToString("N") : operationId;
        _sessionId = sessionId;
        _channelId = channelId;
        _jobId = jobId;
        _attemptId = attemptId;
        _actionId = clientActionId;
        _actor = actor;
        _resumeGenerationId = ResumeGenerationId;
        _module = module;
        // role wins over mode when both are given.
        _role = role ?? mode;
        // Only traces given a client action change the current action; the previous value is
        // restored in Dispose.
        if (clientActionId is not null)
        {
            _previousAction = CurrentAction.Value;
            CurrentAction.Value = clientActionId;
        }

        // Construction itself writes the started record, so every trace begins with one when the
        // logger allows Information.
        Write(NewEventId(), "operation.started", LogLevel.Information, null, null, null);
    }

    /// <summary>Identifier of this process run; every record and diagnostic event carries it.</summary>
    public static string RunId { get; } = "run_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown"; uses this
    /// library's assembly when there is no entry assembly.
    /// </summary>
    public static string BuildVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(OperationTrace).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? (Assembly.GetEntryAssembly() ?? typeof(OperationTrace).Assembly).GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>Client action of the innermost trace created with one in this async flow.</summary>
    public static string? CurrentActionId => CurrentAction.Value;

    /// <summary>
    /// Strictly increasing across threads, starting at 1; callers outside this class draw from the
    /// same counter.
    /// </summary>
    public static long NextSequence() => Interlocked.Increment(ref _sequence);

    /// <summary>Keyed (per-process) reference to a value that must not be written: a path, address or id.</summary>
    public static string OpaqueRef(string kind, string value)
        => Convert.ToHexString(HMACSHA256.HashData(OpaqueKey, Encoding.UTF8.GetBytes(kind + "\n" + value))).ToLowerInvariant();

    /// <summary>Exception evidence without its message: type, codes, native call and inner chain.</summary>
    public static object ExceptionDetails(Exception error) => Details(error, 0);

    /// <summary>
    /// Never includes the exception message. Nesting stops after four inner exceptions, so at most
    /// five levels are written.
    /// </summary>
    private static object Details(Exception error, int depth) => new
    {
        type = error.GetType().FullName ?? error.GetType().Name,
        hResult = Hex(error.HResult),
        nativeCall = (error as INativeDiagnosticError)?.NativeCall,
        nativeCodeHex = error is INativeDiagnosticError native ? Hex(native.NativeResult)
            : error is Win32Exception win32 ? Hex(win32.NativeErrorCode) : null,
        socketError = (error as SocketException)?.SocketErrorCode.ToString(),
        failureClass = ResilienceTelemetry.ToWire(ResilienceTelemetry.Classify(error)),
        inner = error.InnerException is { } inner && depth < 4 ? Details(inner, depth + 1) : null
    };

    /// <summary>
    /// Negative values print as two's complement, e.g. -2147467259 becomes "0x80004005".
    /// </summary>
    private static string Hex(int value) => "0x" + value.ToString("X8", CultureInfo.InvariantCulture);

    public string Id { get; }

    /// <summary>
    /// "start" until the first Stage call.
    /// </summary>
    public string StageName { get; private set; } = "start";

    /// <summary>
    /// Null until the first CausalEvent or Fail; never changes after that.
    /// </summary>
    public string? FirstFailureEventId { get; private set; }

    /// <summary>
    /// Logged at Debug, so stage records are absent unless the logger enables Debug.
    /// </summary>
    public void Stage(string name)
    {
        lock (_gate)
        {
            StageName = name;
            Write(NewEventId(), "stage", LogLevel.Debug, null, null, null);
        }
    }

    public void Succeeded(string stage)
    {
        lock (_gate)
        {
            // Repeated success of the same stage (every captured frame) adds no evidence.
            if (_lastSuccessfulStage == stage) return;
            _lastSuccessfulStage = stage;
            Write(NewEventId(), "stage.ok", LogLevel.Information, null, null, new { completedStage = stage });
        }
    }

    public void Event(string name, object? extra = null)
    {
        lock (_gate)
        {
            Write(NewEventId(), name, LogLevel.Information, null, null, extra);
        }
    }

    /// <summary>Records a failure that causes what follows; returns its event id for later references.</summary>
    public string CausalEvent(string name, string failureClass, object? details = null)
    {
        lock (_gate)
        {
            // cause is the earlier first failure, null for the first one; ??= keeps
            // FirstFailureEventId on the first failure.
            var eventId = NewEventId();
            var cause = FirstFailureEventId;
            FirstFailureEventId ??= eventId;
            Write(eventId, name, LogLevel.Warning, cause, failureClass, details);
            return eventId;
        }
    }

    public void Fail(Exception error)
    {
        lock (_gate)
        {
            var eventId = NewEventId();
            var cause = FirstFailureEventId;
            FirstFailureEventId ??= eventId;
            // Fail always sets "failed"; Cancelled only sets an outcome when none exists, so
            // fail-then-cancel still ends "failed".
            _outcome = "failed";
            Write(eventId, "failed", LogLevel.Warning, cause,
                ResilienceTelemetry.ToWire(ResilienceTelemetry.Classify(error)),
                new { exception = ExceptionDetails(error) });
        }
    }

    public void Cancelled(Exception error, ResilienceFailureClass originalFailure, params CancellationSignal[] signals)
    {
        // Resolved outside the lock because it reads only its arguments.
        var provenance = ResilienceTelemetry.ResolveCancellation(error, originalFailure, signals);
        lock (_gate)
        {
            _outcome ??= "cancelled";
            Write(NewEventId(), "operation.cancelled", LogLevel.Information, FirstFailureEventId, provenance.FinalFailureClass, new
            {
                cancelSource = provenance.CancelSource,
                initiator = ResilienceTelemetry.CloseInitiatorFor(provenance.CancelSource),
                originalFailureClass = provenance.OriginalFailureClass,
                exceptionType = provenance.ExceptionType,
                signals = signals.Select(signal => new { source = signal.Source, triggered = signal.IsTriggered }).ToArray()
            });
        }
    }

    /// <summary>
    /// The bound channel id appears in this and every later record.
    /// </summary>
    public void BindChannel(string channelId)
    {
        lock (_gate)
        {
            _channelId = channelId;
            Write(NewEventId(), "channel.bound", LogLevel.Information, null, null, null);
        }
    }

    public void BeginFile(string source, string target, string direction, int ordinal)
    {
        lock (_gate)
        {
            // Keeps the first 20 hex digits (80 bits). Direction is part of the input, so the same
            // pair copied each way gets different refs.
            _fileRef = OpaqueRef("file", direction + "\n" + source + "\n" + target)[..20];
            Write(NewEventId(), "file.begin", LogLevel.Information, null, null, new
            {
                direction,
                ordinal,
                sourceRef = OpaqueRef("path", source)[..20],
                targetRef = OpaqueRef("path", target)[..20]
            });
        }
    }

    /// <summary>
    /// Links to the first failure but changes neither the outcome nor FirstFailureEventId.
    /// </summary>
    public void LifecycleEvent(string name, string failureClass, string responsibility, string origin, object? details = null)
    {
        lock (_gate)
        {
            Write(NewEventId(), name, LogLevel.Information, FirstFailureEventId, failureClass,
                new { responsibility, origin, details });
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Idempotent: a second Dispose writes nothing.
            if (_disposed) return;
            _disposed = true;
            var outcome = _outcome ?? "completed";
            // "operation.completed" only when no failure or cancellation was recorded; a failed
            // end logs at Warning.
            Write(NewEventId(), outcome == "completed" ? "operation.completed" : "operation.ended",
                outcome == "failed" ? LogLevel.Warning : LogLevel.Information, FirstFailureEventId, null, null);
        }

        // Restores only if this trace's action is still current, so a value set by another trace
        // meanwhile is not overwritten.
        if (_actionId is not null && CurrentAction.Value == _actionId) CurrentAction.Value = _previousAction;
    }

    private static string NewEventId() => "ev_" + Guid.NewGuid().ToString("N");

    private void Write(string eventId, string name, LogLevel level, string? causeEventId, string? failureClass, object? details)
    {
        // Checked first, so records at disabled levels consume no sequence number.
        if (_logger is null || !_logger.IsEnabled(level)) return;
        var elapsedMs = Math.Round(Stopwatch.GetElapsedTime(_startedAt).TotalMilliseconds, 1);
        var sequence = NextSequence();
        var utc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        string json;
        try
        {
            json = Serialize(details);
        }
        catch (Exception error) when (error is NotSupportedException or InvalidOperationException or JsonException or ArgumentException)
        {
            json = Serialize(new { detailsUnavailable = error.GetType().Name });
        }

        _logger.Log(level, "Diagnostic {Record}", json);

        // Captures eventId, sequence, utc and name so the fallback record keeps the same envelope.
        // Fields are read at write time, under the caller's lock.
        string Serialize(object? value) => JsonSerializer.Serialize(new
        {
            schema = 1,
            runId = RunId,
            eventId,
            sequence,
            utc,
            component = _component,
            module = _module,
            role = _role,
            operationId = Id,
            sessionId = _sessionId,
            channelId = _channelId,
            jobId = _jobId,
            attemptId = _attemptId,
            actionId = _actionId,
            actor = _actor,
            resumeGenerationId = _resumeGenerationId,
            fileRef = _fileRef,
            name,
            stage = StageName,
            lastSuccessfulStage = _lastSuccessfulStage,
            firstFailureEventId = FirstFailureEventId,
            causeEventId,
            failureClass,
            elapsedMs,
            outcome = _outcome,
            details = value
        }, JsonOptions);
    }
}
