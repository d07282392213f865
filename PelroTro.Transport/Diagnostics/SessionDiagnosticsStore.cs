using System.Text.Json;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Keeps session diagnostics batches on disk until the server has taken them, so a restart
/// or an offline period loses nothing but the oldest batches beyond the capacity.
/// </summary>
public sealed class SessionDiagnosticsStore
{
    /// <summary>
    /// This many newest files are kept; each save deletes the older ones beyond it.
    /// </summary>
    public const int Capacity = 512;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _sync = new();
    private readonly string _directory;
    private long _counter;

    public SessionDiagnosticsStore(string directory)
    {
        _directory = Path.GetFullPath(directory);
    }

    public int Count { get { lock (_sync) return Files().Length; } }

    public void Save(PendingSessionDiagnostics batch)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(_directory);
            // Zero-padded ticks followed by a counter make ordinal name order equal to save order,
            // and the counter separates saves within one tick.
            var name = $"{DateTimeOffset.UtcNow.UtcTicks:D20}-{Interlocked.Increment(ref _counter):D6}-{batch.SessionId:N}.json";
            var path = Path.Combine(_directory, name);
            // Writing under ".writing" and then moving means "*.json" readers never see a
            // half-written batch.
            File.WriteAllText(path + ".writing", JsonSerializer.Serialize(batch, JsonOptions));
            File.Move(path + ".writing", path, overwrite: true);
            // SkipLast leaves the newest Capacity files, so with 514 files the two oldest are
            // deleted.
            foreach (var stale in Files().SkipLast(Capacity)) File.Delete(stale);
        }
    }

    /// <summary>Oldest stored batch with its id, or null when nothing waits. Unreadable files are dropped.</summary>
    public (string Id, PendingSessionDiagnostics Batch)? PeekOldest()
    {
        lock (_sync)
        {
            foreach (var path in Files())
            {
                try
                {
                    var batch = JsonSerializer.Deserialize<PendingSessionDiagnostics>(File.ReadAllText(path), JsonOptions);
                    // A file that parses but has no batch is deleted like invalid JSON. Other I/O
                    // errors are thrown to the caller.
                    if (batch?.Batch is not null) return (Path.GetFileName(path), batch);
                }
                catch (JsonException) { }
                File.Delete(path);
            }
            return null;
        }
    }

    public void Remove(string id)
    {
        lock (_sync)
        {
            // Only a bare file name is accepted. Ids that contain path separators or other invalid
            // characters are ignored.
            if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
            File.Delete(Path.Combine(_directory, id));
        }
    }

    private string[] Files() => Directory.Exists(_directory)
        ? Directory.GetFiles(_directory, "*.json").Order(StringComparer.Ordinal).ToArray()
        : [];
}
