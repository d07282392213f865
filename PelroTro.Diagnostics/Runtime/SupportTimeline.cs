/*
 * Declares two immutable records for support-timeline data: single events that keep their raw
 * JSON, and per-attempt summaries.
 */
using System.Text.Json;

namespace PelroTro.Diagnostics.Runtime;

/// <summary>
/// Sequence may be null, and CausedByActionId defaults to null when omitted.
/// </summary>
public sealed record SupportEvent(string RunId, string EventId, long? Sequence, string Utc, string Component,
    string SessionId, string OperationId, string JobId, string AttemptId, string ActionId, string ChannelId, string FileRef,
    string Name, string Stage, string LastSuccessfulStage, string FirstFailureEventId, string CauseEventId, string Actor, string Source, int Line, JsonElement Raw, string CausedByActionId = null);
/// <summary>
/// Channels and Sources are arrays, so record equality compares them by reference, not by contents.
/// </summary>
public sealed record SupportAttempt(string RunId, string SessionId, string JobId, string AttemptId, string[] Channels,
    string State, string LastSuccessfulStage, string FirstFailureEventId, string[] Sources);
