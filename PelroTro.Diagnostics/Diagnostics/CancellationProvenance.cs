namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>Attributed cancellation: the winning source, the final and the original failure class (wire values).</summary>
public sealed record CancellationProvenance(
    string CancelSource,
    string FinalFailureClass,
    string OriginalFailureClass,
    string ExceptionType);
