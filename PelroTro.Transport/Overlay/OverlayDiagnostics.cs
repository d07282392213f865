/*
 * Collects overlay transport counters, latency averages, TCP flow figures and last-seen messages
 * into one immutable snapshot guarded by a single lock. Every recording method passes a
 * with-expression to Update, which applies it and then refreshes byte rates under the lock;
 * reading Snapshot refreshes rates the same way. Rates come from the byte counters compared
 * against baselines kept in private fields. Latency averages use per-direction sample counts kept
 * beside the snapshot.
 */
using PelroTro.Protocol.Overlay;

namespace PelroTro.Transport.Overlay;

public sealed class OverlayDiagnostics : IOverlayDiagnostics
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// All counters start at zero; the text fields hold placeholder strings, including the same
    /// "нет" text that warnings are reset to.
    /// </summary>
    private OverlayDiagnosticsSnapshot _snapshot = new(
        0, 0, 0, 0, 0, 0, 0, "не запущен", 0, 0, 0, 0, 0, 0, 0, 0, 0,
        "нет", 0, 0, 0, 0, 0, null, "нет", "нет", 0);
    /// <summary>
    /// These are the baselines for the rate math: the time and byte totals at the last rate
    /// refresh.
    /// </summary>
    private DateTimeOffset _lastRateAtUtc = DateTimeOffset.UtcNow;
    private long _lastMasterSentBytes;
    private long _lastMasterReceivedBytes;
    private long _lastTcpClientBytes;
    private long _lastTcpLanBytes;
    /// <summary>
    /// The sample counts live outside the snapshot and change only inside Update's lock.
    /// </summary>
    private long _masterToGatewayLatencySamples;
    private long _gatewayToMasterLatencySamples;

    public OverlayDiagnosticsSnapshot Snapshot
    {
        get
        {
            lock (_syncRoot)
            {
                // Reading also refreshes the rates and stores the result, so rates advance even
                // when no counter changes.
                _snapshot = RecalculateRates(_snapshot);
                return _snapshot;
            }
        }
    }

    public void UpdateMaster(long sentPackets, long receivedPackets, long droppedPackets, string status)
    {
        Update(current => current with
        {
            MasterSentPackets = sentPackets,
            MasterReceivedPackets = receivedPackets,
            MasterDroppedPackets = droppedPackets,
            MasterStatus = status
        });
    }

    public void MasterPacketSent(long bytes)
    {
        // A negative byte count is clamped to zero, so this total never decreases.
        Update(current => current with { MasterSentBytes = current.MasterSentBytes + Math.Max(0, bytes) });
    }

    public void MasterPacketReceived(long bytes)
    {
        Update(current => current with { MasterReceivedBytes = current.MasterReceivedBytes + Math.Max(0, bytes) });
    }

    public void MasterPacketDropped(string reason)
    {
        Update(current => current with
        {
            MasterDroppedPackets = current.MasterDroppedPackets + 1,
            LastDropReason = string.IsNullOrWhiteSpace(reason) ? "неизвестно" : reason.Trim()
        });
    }

    public void MasterPacketFiltered(string reason)
    {
        Update(current => current with
        {
            MasterFilteredPackets = current.MasterFilteredPackets + 1,
            LastDropReason = string.IsNullOrWhiteSpace(reason) ? "отфильтровано политикой" : reason.Trim()
        });
    }

    public void RecordOverlayLatency(OverlayPacketDirection direction, TimeSpan latency)
    {
        var latencyMs = Math.Max(0, latency.TotalMilliseconds);
        // Samples over 5000 ms are discarded entirely and do not raise the sample count.
        if (latencyMs > 5000)
        {
            return;
        }

        // This lambda runs under the lock, so incrementing the sample counters here is serialized
        // with every other update.
        Update(current =>
        {
            if (direction == OverlayPacketDirection.MasterToGateway)
            {
                _masterToGatewayLatencySamples++;
                return current with
                {
                    LastMasterToGatewayLatencyMs = latencyMs,
                    AverageMasterToGatewayLatencyMs = MovingAverage(current.AverageMasterToGatewayLatencyMs, latencyMs, _masterToGatewayLatencySamples)
                };
            }

            _gatewayToMasterLatencySamples++;
            return current with
            {
                LastGatewayToMasterLatencyMs = latencyMs,
                AverageGatewayToMasterLatencyMs = MovingAverage(current.AverageGatewayToMasterLatencyMs, latencyMs, _gatewayToMasterLatencySamples)
            };
        });
    }

    public void TransportReconnected()
    {
        Update(current => current with
        {
            TransportReconnects = current.TransportReconnects + 1,
            LastTransportReconnectUtc = DateTimeOffset.UtcNow
        });
    }

    public void TcpFlowOpened()
    {
        Update(current => current with { ActiveTcpFlows = current.ActiveTcpFlows + 1 });
    }

    public void TcpFlowClosed(string endpoint, TimeSpan duration, long clientBytes, long lanBytes, string reason)
    {
        // For example, 3000 client bytes plus 1000 LAN bytes over 2 s gives 2000 B/s, shown as 2.0
        // KB/s; a zero duration is treated as 1 ms.
        var total = Math.Max(0, clientBytes) + Math.Max(0, lanBytes);
        var seconds = Math.Max(0.001, duration.TotalSeconds);
        var bitrate = total / seconds;
        var summary = $"{endpoint}: {FormatBytes(clientBytes)} -> LAN, {FormatBytes(lanBytes)} -> Client, {FormatBytesPerSecond(bitrate)}, {duration.TotalSeconds:F1}s, {reason}";
        // The active flow count is floored at zero, so a close without a matching open cannot make
        // it negative.
        Update(current => current with
        {
            ActiveTcpFlows = Math.Max(0, current.ActiveTcpFlows - 1),
            LastTcpFlowSummary = summary
        });
    }

    public void TcpClientBytes(long bytes)
    {
        Update(current => current with { TcpClientBytes = current.TcpClientBytes + Math.Max(0, bytes) });
    }

    public void TcpLanBytes(long bytes)
    {
        Update(current => current with { TcpLanBytes = current.TcpLanBytes + Math.Max(0, bytes) });
    }

    public void TcpRetransmit(int count)
    {
        Update(current => current with { TcpRetransmits = current.TcpRetransmits + Math.Max(0, count) });
    }

    public void TcpPendingResponses(int count)
    {
        // Pending responses is a current level, so the new count replaces the old value instead of
        // adding to it.
        Update(current => current with { TcpPendingResponses = Math.Max(0, count) });
    }

    public void TcpResponseDropped()
    {
        Update(current => current with { TcpDroppedResponses = current.TcpDroppedResponses + 1 });
    }

    public void TcpUnknownFlow()
    {
        Update(current => current with { TcpUnknownFlows = current.TcpUnknownFlows + 1 });
    }

    public void RecordOverlayWarning(string message)
    {
        Update(current => current with { LastWarning = string.IsNullOrWhiteSpace(message) ? "нет" : message.Trim() });
    }

    public void ClearOverlayWarning(string message)
    {
        Update(current =>
        {
            // The warning is cleared only when the stored text equals this one exactly;
            // RecordOverlayWarning trims, so callers must pass the trimmed text.
            if (!string.Equals(current.LastWarning, message, StringComparison.Ordinal))
            {
                return current;
            }

            return current with { LastWarning = "нет" };
        });
    }

    private void Update(Func<OverlayDiagnosticsSnapshot, OverlayDiagnosticsSnapshot> update)
    {
        lock (_syncRoot)
        {
            // The update runs first, so rates are computed from the new totals.
            _snapshot = RecalculateRates(update(_snapshot));
        }
    }

    private OverlayDiagnosticsSnapshot RecalculateRates(OverlayDiagnosticsSnapshot snapshot)
    {
        var now = DateTimeOffset.UtcNow;
        var seconds = (now - _lastRateAtUtc).TotalSeconds;
        // Rates refresh at most once per second; between refreshes the previous rate values carry
        // over unchanged.
        if (seconds < 1.0)
        {
            return snapshot;
        }

        // For example, sent bytes rising from 10000 to 25000 over 2.5 s gives 6000 B/s; a total
        // below its baseline yields 0.
        var rated = snapshot with
        {
            MasterSendBytesPerSecond = Math.Max(0, (snapshot.MasterSentBytes - _lastMasterSentBytes) / seconds),
            MasterReceiveBytesPerSecond = Math.Max(0, (snapshot.MasterReceivedBytes - _lastMasterReceivedBytes) / seconds),
            TcpClientBytesPerSecond = Math.Max(0, (snapshot.TcpClientBytes - _lastTcpClientBytes) / seconds),
            TcpLanBytesPerSecond = Math.Max(0, (snapshot.TcpLanBytes - _lastTcpLanBytes) / seconds)
        };

        _lastRateAtUtc = now;
        _lastMasterSentBytes = snapshot.MasterSentBytes;
        _lastMasterReceivedBytes = snapshot.MasterReceivedBytes;
        _lastTcpClientBytes = snapshot.TcpClientBytes;
        _lastTcpLanBytes = snapshot.TcpLanBytes;
        return rated;
    }

    private static double MovingAverage(double currentAverage, double sample, long sampleCount)
    {
        // This is an incremental mean: an average of 10 and a second sample of 20 gives 10 + (20 -
        // 10) / 2 = 15; the first sample becomes the average directly.
        return sampleCount <= 1
            ? sample
            : currentAverage + ((sample - currentAverage) / sampleCount);
    }

    /// <summary>
    /// Values are clamped at zero and use 1024-based units, so 1536 bytes gives 1.5 KB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var value = Math.Max(0, bytes);
        if (value >= 1024 * 1024)
        {
            return $"{value / 1024d / 1024d:F1} MB";
        }

        if (value >= 1024)
        {
            return $"{value / 1024d:F1} KB";
        }

        return $"{value} B";
    }

    /// <summary>
    /// Uses the same 1024-based steps as FormatBytes, with whole bytes per second below 1 KB/s.
    /// </summary>
    private static string FormatBytesPerSecond(double bytesPerSecond)
    {
        if (bytesPerSecond >= 1024 * 1024)
        {
            return $"{bytesPerSecond / 1024d / 1024d:F1} MB/s";
        }

        if (bytesPerSecond >= 1024)
        {
            return $"{bytesPerSecond / 1024d:F1} KB/s";
        }

        return $"{bytesPerSecond:F0} B/s";
    }
}
