/*
 * Two immutable records share the sample and action list types: a batch tagged with one source and
 * run id, and a per-session response.
 */
using System.Collections.Generic;
using PelroTro.Core.Models;

namespace PelroTro.Protocol.Sessions;

public sealed record SessionDiagnosticsBatch
(
    int SchemaVersion,
    string Source,
    string RunId,
    IReadOnlyList<SessionDiagnosticsSample> Samples,
    IReadOnlyList<SessionDiagnosticsAction> Actions
);

/// <summary>
/// Unlike the batch, Source here is nullable and sits beside a list of available source names.
/// </summary>
public sealed record SessionDiagnosticsResponse
(
    int SchemaVersion,
    string SessionId,
    string? Source,
    IReadOnlyList<string> AvailableSources,
    IReadOnlyList<SessionDiagnosticsSample> Samples,
    IReadOnlyList<SessionDiagnosticsAction> Actions,
    bool Truncated
);
