/*
 * Pairs a session identifier with that session's diagnostics batch.
 */
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.Diagnostics;

public sealed record PendingSessionDiagnostics(
    Guid SessionId,
    SessionDiagnosticsBatch Batch);
