/*
 * Holds only the most recent incoming identity. Record trims each field, builds a snapshot, and
 * replaces the current one under a lock. It then raises Changed outside the lock on the caller's
 * thread, so handlers for two concurrent Record calls may overlap.
 */
namespace PelroTro.Transport.Commands;

public sealed class IncomingEngineerActivityStore : IIncomingEngineerActivityStore
{
    private const int MaxIdentityLength = 120;
    private readonly object _syncRoot = new();
    private IncomingEngineerActivity? _current;

    public IncomingEngineerActivity? Current { get { lock (_syncRoot) return _current; } }
    public event Action<IncomingEngineerActivity>? Changed;

    public void Record(string? deviceId, string? displayId, string? machineName, string? engineerName, DateTimeOffset? receivedAtUtc = null)
    {
        var normalizedDeviceId = Normalize(deviceId);
        var normalizedDisplayId = Normalize(displayId);
        var normalizedMachineName = Normalize(machineName);
        var normalizedEngineerName = Normalize(engineerName);
        // Without a timestamp, the current UTC time is recorded.
        var record = new IncomingEngineerActivity(normalizedDeviceId, normalizedDisplayId, normalizedMachineName, normalizedEngineerName, receivedAtUtc ?? DateTimeOffset.UtcNow);
        lock (_syncRoot) _current = record;
        Changed?.Invoke(record);
    }

    private static string Normalize(string? value)
    {
        var text = value?.Trim() ?? "";
        // Null becomes an empty string. Text is trimmed, then cut to 120 characters, so a
        // 150-character name keeps its first 120.
        return text.Length <= MaxIdentityLength ? text : text[..MaxIdentityLength];
    }
}
