/*
 * Judges command freshness on the server's clock rather than the local wall clock. On each poll,
 * Received stores per command ID the age the server implied at receipt plus a local monotonic
 * timestamp; IsFresh later adds the monotonic time elapsed since then. Both methods share the
 * receipt map under one lock.
 */
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Commands;

public sealed class CommandReceiptClock : ICommandReceiptClock
{
    private readonly TimeProvider _time;
    private readonly Dictionary<string, (DateTimeOffset RemoteUtc, TimeSpan RemoteAge, long Monotonic)> _receipts = new();
    private readonly object _sync = new();

    public CommandReceiptClock(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public void Received(IEnumerable<DeviceCommandDto> commands, DateTimeOffset? serverDate, TimeSpan responseDuration)
    {
        lock (_sync)
        {
            // Entries older than five minutes are pruned first, so they free room before the 4096
            // cap is checked.
            foreach (var key in _receipts.Where(pair => _time.GetElapsedTime(pair.Value.Monotonic) > TimeSpan.FromMinutes(5)).Select(pair => pair.Key).ToArray()) _receipts.Remove(key);
            foreach (var command in commands)
            {
                if (_receipts.ContainsKey(command.CommandId)) continue;
                // At the cap, the rest of this batch is not recorded; those commands fall back to
                // the wall-clock check in IsFresh.
                if (_receipts.Count >= 4096) return;
                var remoteClock = serverDate ?? _time.GetUtcNow();
                var remoteAge = remoteClock - command.CreatedAtUtc;
                // Example: server Date is 10 s after CreatedAtUtc and the round trip took 2 s, so
                // the stored age is 12 s.
                _receipts.Add(command.CommandId, (command.CreatedAtUtc, remoteAge + responseDuration, _time.GetTimestamp()));
            }
        }
    }

    public bool IsFresh(DeviceCommandDto command)
    {
        lock (_sync)
        {
            // The stored receipt is used only if CreatedAtUtc still matches. Continuing the
            // example, 50 s later the age is 62 s, which is fresh; the window is -30 s to +90 s.
            var age = _receipts.TryGetValue(command.CommandId, out var receipt) && receipt.RemoteUtc == command.CreatedAtUtc ? receipt.RemoteAge + _time.GetElapsedTime(receipt.Monotonic) : _time.GetUtcNow() - command.CreatedAtUtc;
            return age <= TimeSpan.FromSeconds(90) && age >= -TimeSpan.FromSeconds(30);
        }
    }
}
