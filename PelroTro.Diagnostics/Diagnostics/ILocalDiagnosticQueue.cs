/*
 * Declares a local queue of diagnostic events: events are enqueued, read in batches capped by a
 * count, then removed once uploaded or quarantined with a reason, both by event id.
 */
using PelroTro.Protocol.Diagnostics;

namespace PelroTro.Diagnostics.Diagnostics;

public interface ILocalDiagnosticQueue
{
    void Enqueue(DiagnosticEventDto diagnosticEvent);
    IReadOnlyList<DiagnosticEventDto> Peek(int maxCount);
    IReadOnlyList<DiagnosticEventDto> PeekForUpload(int maxCount);
    void RemoveUploaded(IReadOnlyList<string> eventIds);
    void QuarantineRejected(IReadOnlyList<string> eventIds, string reason);
}
