/*
 * Serializes the overlay diagnostics' current snapshot, stamped with the UTC capture time, into
 * indented camel-case JSON that a diagnostics bundle stores under "overlay-diagnostics".
 */
using System.Text.Json;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Overlay;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Adds the current overlay counters and health to diagnostics bundles.</summary>
public sealed class OverlayDiagnosticsSnapshotProvider(IOverlayDiagnostics diagnostics) : IDiagnosticsSnapshotProvider
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Name => "overlay-diagnostics";

    public Task<string> CaptureAsync(CancellationToken cancellationToken = default)
    {
        // A cancelled token throws before the snapshot is read; after that the capture runs
        // synchronously and returns an already completed task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(JsonSerializer.Serialize(
            new { Timestamp = DateTimeOffset.UtcNow, Snapshot = diagnostics.Snapshot }, JsonOptions));
    }
}
