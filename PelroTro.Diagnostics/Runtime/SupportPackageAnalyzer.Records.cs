using System.Text.Json;

namespace PelroTro.Diagnostics.Runtime;

public sealed partial class SupportPackageAnalyzer
{
    private static readonly string[] RecordPrefixes = { "Diagnostic {", "DiagnosticEvent {", "stage0-observation {" };

    /// <summary>
    /// Reads one line of a log or event stream. A JSON line (events/*.jsonl) or a log line
    /// holding a "Diagnostic {…}" / "DiagnosticEvent {…}" record becomes a <see cref="SupportEvent"/>;
    /// other log text is not event evidence and is skipped.
    /// </summary>
    private void ParseLine(string line, string source, int lineNumber)
    {
        var json = RecordText(line);
        if (json is null) return;
        var at = source + ":" + lineNumber;
        if (_events.Count >= MaxEvents)
        {
            if (!_issues.Any(issue => issue.Rule == "events.limit")) { _unverified = true; Issue("events.limit", at, "Further events omitted; consult original package."); }
            return;
        }

        JsonDocument document;
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException) { Issue("record.invalid", at, "Not valid JSON; record not interpreted."); return; }
        using (document)
        {
            var root = document.RootElement;
            // A queue line quarantined after a rejected upload keeps the original event.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("deliveryRejection", out _) && root.TryGetProperty("original", out var original)) root = original;
            if (root.ValueKind != JsonValueKind.Object) { Issue("record.invalid", at, "Record is not a JSON object."); return; }

            var runId = OptionalIdentity(root, "runId", "appRunId", "AppRunId") ?? "unknown:" + source;
            var eventId = OptionalIdentity(root, "eventId", "EventId");
            if (eventId is not null && !runId.StartsWith("unknown:", StringComparison.Ordinal))
            {
                var key = runId + "/" + eventId;
                var hash = CanonicalHash(root);
                if (_seenEvents.TryGetValue(key, out var seen))
                {
                    // The same record exported twice (log and queue) is one event.
                    if (seen == hash) return;
                    _conflicts.Add(key);
                    Issue("event.identity_conflict", at, eventId);
                }
                else _seenEvents[key] = hash;
            }

            var details = root.TryGetProperty("details", out var detailValue) ? detailValue : default;
            _events.Add(new SupportEvent(
                runId,
                eventId,
                Number(root, "sequence") ?? Number(root, "Sequence"),
                Text(root, "utc") ?? Text(root, "timestampUtc") ?? Text(root, "TimestampUtc"),
                Text(root, "component") ?? Text(root, "source") ?? Text(root, "Source") ?? "unknown",
                OptionalIdentity(root, "sessionId", "SessionId"),
                OptionalIdentity(root, "operationId", "OperationId"),
                OptionalIdentity(root, "jobId", "JobId") ?? OptionalIdentity(details, "jobId"),
                OptionalIdentity(root, "attemptId", "AttemptId"),
                OptionalIdentity(root, "actionId", "ActionId"),
                OptionalIdentity(root, "channelId", "ChannelId"),
                OptionalIdentity(root, "fileRef", "FileRef"),
                Text(root, "name") ?? Text(root, "eventType") ?? Text(root, "EventType") ?? "unknown",
                Text(root, "stage") ?? Text(details, "stage"),
                Text(root, "lastSuccessfulStage"),
                ReadReference(root, at, "first_failure", "firstFailureEventId"),
                ReadReference(root, at, "cause", "causeEventId"),
                Text(root, "actor"),
                source,
                lineNumber,
                root.Clone(),
                ReadReference(root, at, "action", "causedByActionId")));
        }
    }

    private static string? RecordText(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith('{')) return trimmed;
        foreach (var prefix in RecordPrefixes)
        {
            var index = line.IndexOf(prefix, StringComparison.Ordinal);
            if (index >= 0) return line[(index + prefix.Length - 1)..];
        }

        return null;
    }
}
