using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Builds a schema-2 diagnostics ZIP (manifest with per-file SHA-256, redacted logs, redacted
/// snapshots of every registered provider) in the role's diagnostics directory, where
/// <see cref="PersistentDiagnosticBundleUploadQueue"/> accepts it.
/// </summary>
public sealed class DiagnosticsBundleService(
    RuntimePathBuilder pathBuilder,
    IOptions<RuntimePathsOptions> runtimeOptions,
    IOptions<DiagnosticsOptions> diagnosticsOptions,
    IEnumerable<IDiagnosticsSnapshotProvider> snapshots,
    IDeviceIdentityProvider? identityProvider = null,
    TimeProvider? clock = null) : IDiagnosticsBundleService
{
    /// <summary>
    /// Only the 16 most recently written log files are considered.
    /// </summary>
    private const int MaxLogFiles = 16;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Builds run one at a time in this instance, so two requests for the same capture never write
    /// the same .partial file together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static string GatewaySessionArchiveName(Guid captureId) => $"gateway-session-{captureId:N}.zip";

    public Task<DiagnosticsBundleResult> CreateBundleAsync(string role, CancellationToken cancellationToken = default)
        => CreateBundleAsync(new DiagnosticsBundleRequest(role), cancellationToken);

    public async Task<DiagnosticsBundleResult> CreateBundleAsync(
        DiagnosticsBundleRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Role);
        var paths = pathBuilder.EnsureCreated(runtimeOptions.Value);
        var directory = Path.GetFullPath(paths.DiagnosticDirectory);
        Directory.CreateDirectory(directory);
        var now = _clock.GetUtcNow();
        // A capture id is reused as the package id and gives a fixed archive name. Otherwise a new
        // id is generated, and its first 8 hex digits go into the name.
        var packageId = (request.CaptureId ?? Guid.NewGuid()).ToString("N");
        var name = request.CaptureId is { } captureId
            ? GatewaySessionArchiveName(captureId)
            : $"pelrotro-{Safe(request.Role)}-{now:yyyyMMdd-HHmmss}-{packageId[..8]}.zip";
        var target = Path.Combine(directory, name);
        // The archive is written under this name and moved to target only after it is closed, so
        // target never holds a half-written zip.
        var partial = target + ".partial";
        var identity = identityProvider?.GetIdentity();
        // The floor is 1 MiB: a smaller or zero setting becomes 1,048,576 bytes.
        var maxBytes = Math.Max(1024 * 1024, diagnosticsOptions.Value.BundleMaxFileBytes);

        // Cancellation while waiting throws before any file is created.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var files = new List<object>();
            var sources = new List<object>();
            var problems = new List<string>();
            await using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Counts uncompressed bytes added, not the zip size. Only log files are checked
                // against maxBytes; snapshots and checkpoints are always added.
                long written = 0;
                void Add(string path, byte[] content)
                {
                    var entry = archive.CreateEntry(path, CompressionLevel.Optimal);
                    entry.LastWriteTime = now;
                    using (var output = entry.Open()) output.Write(content);
                    written += content.Length;
                    files.Add(new { path, sizeBytes = content.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant() });
                }

                foreach (var provider in snapshots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = "state/" + Safe(provider.Name) + ".json";
                    try
                    {
                        var captured = await provider.CaptureAsync(cancellationToken);
                        // A null capture is written as the JSON literal null.
                        Add(source, System.Text.Encoding.UTF8.GetBytes(DiagnosticPrivacy.Json(captured ?? "null")));
                        sources.Add(new { source, status = "received" });
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the exception type name is kept. Cancellation is not caught and
                        // aborts the whole bundle.
                        sources.Add(new { source, status = "failed", error = ex.GetType().Name });
                    }
                }

                var logDirectory = new DirectoryInfo(paths.LogDirectory);
                // Only the four most recent checkpoint files are included.
                foreach (var checkpoint in logDirectory.Exists
                             ? logDirectory.EnumerateFiles("*.log-state.json").OrderByDescending(file => file.LastWriteTimeUtc).Take(4)
                             : [])
                {
                    var source = "state/" + Safe(checkpoint.Name);
                    try
                    {
                        Add(source, System.Text.Encoding.UTF8.GetBytes(DiagnosticPrivacy.Json(
                            await File.ReadAllTextAsync(checkpoint.FullName, cancellationToken))));
                        sources.Add(new { source, status = "received" });
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                    {
                        sources.Add(new { source, status = "failed", error = ex.GetType().Name });
                    }
                }
                // PelroTroFileLogger writes "<prefix>-yyyyMMdd[-NNN].txt".
                var logs = logDirectory.Exists
                    ? logDirectory.EnumerateFiles("*.txt").Concat(logDirectory.EnumerateFiles("*.log"))
                        .OrderByDescending(file => file.LastWriteTimeUtc).Take(MaxLogFiles).ToArray()
                    : [];
                foreach (var log in logs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = "logs/" + Safe(log.Name);
                    // Uses the on-disk length before redaction. A skipped log does not stop
                    // smaller later ones: with 1 MiB max and 900 KB written, a 200 KB log is
                    // omitted but a 50 KB one is still added.
                    if (written + log.Length > maxBytes)
                    {
                        problems.Add("size-limit: " + source);
                        sources.Add(new { source, status = "omitted" });
                        continue;
                    }
                    try
                    {
                        var before = log.Length;
                        // ReadWrite and Delete sharing lets the logger keep writing or rotating
                        // the file while it is read.
                        using var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete));
                        var redacted = new System.Text.StringBuilder();
                        string? line;
                        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
                            redacted.Append(DiagnosticPrivacy.LogLine(line)).Append('\n');
                        Add(source, System.Text.Encoding.UTF8.GetBytes(redacted.ToString()));
                        // Refresh rereads the length, so a log that changed while being read is
                        // flagged.
                        log.Refresh();
                        sources.Add(new { source, status = "received", changedDuringRead = log.Length != before });
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        sources.Add(new { source, status = "failed", error = ex.GetType().Name });
                    }
                }

                var manifest = new Dictionary<string, object?>
                {
                    ["schemaVersion"] = 2,
                    ["packageId"] = packageId,
                    ["runId"] = string.IsNullOrWhiteSpace(request.AppRunId) ? OperationTrace.RunId : request.AppRunId,
                    ["role"] = request.Role,
                    ["sessionId"] = request.SessionId,
                    ["attemptId"] = request.AttemptId,
                    ["nodeId"] = request.NodeId ?? identity?.DeviceId,
                    ["displayId"] = request.DisplayId ?? identity?.DisplayId,
                    ["appVersion"] = request.AppVersion,
                    ["reason"] = request.Reason,
                    ["createdAtUtc"] = now,
                    ["files"] = files,
                    ["sources"] = sources,
                    ["problems"] = problems
                };
                // The manifest is written last so it can list every added file with its hash. Its
                // own entry is not in that list.
                var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                manifestEntry.LastWriteTime = now;
                using var manifestStream = manifestEntry.Open();
                JsonSerializer.Serialize(manifestStream, manifest, JsonOptions);
            }
            // Runs after the archive is disposed, so the zip is complete. An older archive with
            // the same name, such as the same capture, is replaced.
            File.Move(partial, target, overwrite: true);
            return new DiagnosticsBundleResult(target, new FileInfo(target).Length);
        }
        finally
        {
            // After a failure or cancellation the partial file is removed. After a successful move
            // it no longer exists.
            if (File.Exists(partial)) File.Delete(partial);
            _gate.Release();
        }
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '-', '_' and '.', and turns anything else into '_'. The result
    /// is cut to 80 characters, and empty input becomes "unknown". For example, "Gate way/1"
    /// becomes "Gate_way_1".
    /// </summary>
    private static string Safe(string value)
    {
        var safe = new string(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
        return safe.Length == 0 ? "unknown" : safe[..Math.Min(80, safe.Length)];
    }
}
