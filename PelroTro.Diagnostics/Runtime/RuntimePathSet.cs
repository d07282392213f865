namespace PelroTro.Diagnostics.Runtime;

/// <summary>Effective runtime folders computed by <see cref="RuntimePathBuilder"/>.</summary>
public sealed record RuntimePathSet(
    string BaseDirectory,
    string LogDirectory,
    string CacheDirectory)
{
    public required string DiagnosticDirectory { get; init; }

    public required string DiagnosticQueueDirectory { get; init; }
}
