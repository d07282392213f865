/*
 * Declares a named source that asynchronously captures one diagnostics snapshot as text.
 */
namespace PelroTro.Diagnostics.Runtime;

public interface IDiagnosticsSnapshotProvider
{
    string Name { get; }
    Task<string> CaptureAsync(CancellationToken cancellationToken = default);
}
