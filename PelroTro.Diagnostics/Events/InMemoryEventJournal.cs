/*
 * Keeps up to 256 recent log entries in memory, each tagged with a level and a local timestamp.
 * Overlong messages are shortened before the lock is taken. Readers get a cached read-only copy
 * that is rebuilt only after the next append.
 */
namespace PelroTro.Diagnostics.Events;

public sealed record EventLogEntry(DateTimeOffset CreatedAt, string Level, string Message);

/// <summary>Thread-safe bounded ring buffer protected by a single lock, sharing one immutable snapshot cache.</summary>
public sealed class InMemoryEventJournal : IEventJournal
{
    public const int MaxEntries = 256;

    public const int MaxMessageLength = 2048;
    private readonly object _gate = new();
    private readonly Queue<EventLogEntry> _entries = new(MaxEntries);
    private IReadOnlyList<EventLogEntry>? _snapshot;

    public IReadOnlyList<EventLogEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                // Each append nulls the cache, so repeated reads with no new entries return the
                // same array.
                return _snapshot ??= Array.AsReadOnly(_entries.ToArray());
            }
        }
    }

    public void Info(string message) => Append("INFO", message);

    public void Warning(string message) => Append("WARNING", message);

    public void Error(string message) => Append("ERROR", message);

    private void Append(string level, string message)
    {
        if (message.Length > MaxMessageLength)
        {
            // A 5000-char message keeps 2047 chars plus "…", which is 2048 in total. A high
            // surrogate at the cut is dropped so no half pair stays.
            var length = MaxMessageLength - 1;
            if (char.IsHighSurrogate(message[length - 1]))
            {
                length--;
            }

            message = message[..length] + "…";
        }

        lock (_gate)
        {
            // At capacity the oldest entry is evicted before the new one is added, so the count
            // never exceeds 256.
            if (_entries.Count == MaxEntries)
            {
                _entries.Dequeue();
            }

            _entries.Enqueue(new EventLogEntry(DateTimeOffset.Now, level, message));
            _snapshot = null;
        }
    }
}
