/*
 * Schedules UDP frames across four bounded channels, one for each priority. Writers call
 * TryEnqueue, which never waits: a full or completed lane drops the frame and counts it. One
 * reader at a time pulls frames with ReadAsync or TryRead. When nothing is queued, the reader
 * parks on a single-slot semaphore that each successful enqueue releases. Complete closes all
 * lanes and cancels a token so a parked reader wakes up; frames already queued are still returned
 * before ChannelClosedException is thrown. Depth and drop counters are updated with Interlocked so
 * they can be read from any thread.
 */
using System.Threading.Channels;

namespace PelroTro.Transport.DataPlane;

public sealed class BoundedUdpPriorityQueue
{
    private readonly Channel<QueuedUdpFrame> _control;
    private readonly Channel<QueuedUdpFrame> _critical;
    private readonly Channel<QueuedUdpFrame> _acknowledgement;
    private readonly Channel<QueuedUdpFrame> _data;
    /// <summary>
    /// Max count 1 makes wake-ups coalesce: any number of enqueues while the reader is busy leave
    /// at most one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _readWakeup = new(0, 1);
    /// <summary>
    /// Cancelled only by Complete; it lets a waiting reader see closure without any frame arriving.
    /// </summary>
    private readonly CancellationTokenSource _completed = new();
    private readonly object _wakeupGate = new();
    private readonly int _criticalBurstLimit;
    private readonly int _acknowledgementBurstLimit;
    /// <summary>
    /// Counts critical frames handed out since the last data frame; compared against
    /// _criticalBurstLimit in TryRead and reset whenever a data frame is read.
    /// </summary>
    private int _criticalSinceData;
    private int _acknowledgementsSinceData;
    private long _droppedControl;
    private long _droppedCritical;
    private long _droppedAcknowledgement;
    private long _droppedData;
    private long _controlDepth;
    private long _criticalDepth;
    private long _acknowledgementDepth;
    private long _dataDepth;
    private long _maxDepth;

    public BoundedUdpPriorityQueue(int controlCapacity, int criticalCapacity, int acknowledgementCapacity, int dataCapacity, int criticalBurstLimit = 4, int acknowledgementBurstLimit = 8)
    {
        _control = Create(controlCapacity);
        _critical = Create(criticalCapacity);
        _acknowledgement = Create(acknowledgementCapacity);
        _data = Create(dataCapacity);
        // Limits below 1 become 1, so at least one critical and one acknowledgement frame can go
        // out between data frames.
        _criticalBurstLimit = Math.Max(1, criticalBurstLimit);
        _acknowledgementBurstLimit = Math.Max(1, acknowledgementBurstLimit);
    }

    public long DroppedControl => Interlocked.Read(ref _droppedControl);
    public long DroppedCritical => Interlocked.Read(ref _droppedCritical);
    public long DroppedAcknowledgement => Interlocked.Read(ref _droppedAcknowledgement);
    public long DroppedData => Interlocked.Read(ref _droppedData);
    /// <summary>
    /// Each counter is read separately, so under concurrent drops the sum can combine values from
    /// slightly different moments.
    /// </summary>
    public long DroppedTotal => DroppedControl + DroppedCritical + DroppedAcknowledgement + DroppedData;
    public long ControlDepth => Interlocked.Read(ref _controlDepth);
    public long CriticalDepth => Interlocked.Read(ref _criticalDepth);
    public long AcknowledgementDepth => Interlocked.Read(ref _acknowledgementDepth);
    public long DataDepth => Interlocked.Read(ref _dataDepth);
    public long TotalDepth => ControlDepth + CriticalDepth + AcknowledgementDepth + DataDepth;
    public long MaxDepth => Interlocked.Read(ref _maxDepth);

    public bool TryEnqueue(QueuedUdpFrame frame)
    {
        // MinValue marks a frame without a timestamp, and it gets the current UTC time instead.
        if (frame.EnqueuedAtUtc == DateTimeOffset.MinValue)
        {
            frame = frame with { EnqueuedAtUtc = DateTimeOffset.UtcNow };
        }

        var channel = GetChannel(frame.Priority);
        // Writing, counting and signalling under the same lock the reader uses for its
        // check-then-wait prevents a lost wake-up. A reader that found nothing will see either the
        // frame or the semaphore release.
        lock (_wakeupGate)
        {
            // FullMode.Wait only affects WriteAsync; TryWrite simply returns false when the lane
            // is full or completed, so this method never blocks.
            if (channel.Writer.TryWrite(frame))
            {
                IncrementDepth(frame.Priority);
                // Keeps a high-water mark of the combined depth across all four lanes.
                UpdateMaximum(ref _maxDepth, TotalDepth);
                SignalReader();
                return true;
            }

            IncrementDrop(frame.Priority);
            return false;
        }
    }

    public async ValueTask<QueuedUdpFrame> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_wakeupGate)
        {
            if (TryRead(out var available))
            {
                return available;
            }

            if (_completed.IsCancellationRequested)
            {
                throw new ChannelClosedException();
            }
        }

        // The linked token ends the wait on either caller cancellation or Complete.
        using var waitLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _completed.Token);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_wakeupGate)
            {
                if (TryRead(out var available))
                {
                    return available;
                }

                if (_completed.IsCancellationRequested)
                {
                    throw new ChannelClosedException();
                }
            }

            try
            {
                // A release may be left over from an enqueue whose frame was already taken on the
                // fast path, so waking up only leads back to the locked re-check.
                await _readWakeup.WaitAsync(waitLifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && _completed.IsCancellationRequested)
            {
                // Complete() was called while this reader was waiting; drain
                // anything that still remains before reporting closure.
            }
        }
    }

    /// <summary>
    /// Control frames always go first. While data is queued, up to _criticalBurstLimit critical and
    /// _acknowledgementBurstLimit acknowledgement frames may precede each data frame. For example,
    /// with limits 4 and 8, six critical frames and plenty of data give four critical frames, then
    /// one data frame, then the remaining two critical frames.
    /// </summary>
    public bool TryRead(out QueuedUdpFrame? frame)
    {
        if (TryRead(_control, UdpSendPriority.Control, out frame))
        {
            return true;
        }

        // The data depth counter is consulted rather than the channel, since it decides whether
        // data is waiting and must be given its turn.
        if (DataDepth > 0)
        {
            if (_criticalSinceData < _criticalBurstLimit
                && TryRead(_critical, UdpSendPriority.NetworkCritical, out frame))
            {
                _criticalSinceData++;
                return true;
            }
            if (_acknowledgementsSinceData < _acknowledgementBurstLimit
                && TryRead(_acknowledgement, UdpSendPriority.TcpAcknowledgement, out frame))
            {
                _acknowledgementsSinceData++;
                return true;
            }
            if (TryRead(_data, UdpSendPriority.Data, out frame))
            {
                _criticalSinceData = 0;
                _acknowledgementsSinceData = 0;
                return true;
            }
        }
        else
        {
            if (_criticalSinceData < _criticalBurstLimit
                && TryRead(_critical, UdpSendPriority.NetworkCritical, out frame))
            {
                _criticalSinceData++;
                return true;
            }
            if (_acknowledgementsSinceData < _acknowledgementBurstLimit
                && TryRead(_acknowledgement, UdpSendPriority.TcpAcknowledgement, out frame))
            {
                _acknowledgementsSinceData++;
                return true;
            }

            // With no data to yield to, exhausted bursts are reset so critical and acknowledgement
            // frames keep flowing. The counter set to 1 accounts for the frame read just below.
            _criticalSinceData = 0;
            _acknowledgementsSinceData = 0;
            if (TryRead(_critical, UdpSendPriority.NetworkCritical, out frame))
            {
                _criticalSinceData = 1;
                return true;
            }
            if (TryRead(_acknowledgement, UdpSendPriority.TcpAcknowledgement, out frame))
            {
                _acknowledgementsSinceData = 1;
                return true;
            }
        }

        frame = null;
        return false;
    }

    /// <summary>
    /// After the writers complete, every later TryEnqueue fails and counts as a drop. Readers can
    /// still drain what is left.
    /// </summary>
    public void Complete()
    {
        lock (_wakeupGate)
        {
            _control.Writer.TryComplete();
            _critical.Writer.TryComplete();
            _acknowledgement.Writer.TryComplete();
            _data.Writer.TryComplete();
        }

        // Cancelled outside the lock so continuations registered on the token do not run while
        // _wakeupGate is held.
        _completed.Cancel();
    }

    private Channel<QueuedUdpFrame> GetChannel(UdpSendPriority priority)
    {
        return priority switch
        {
            UdpSendPriority.Control => _control,
            UdpSendPriority.NetworkCritical => _critical,
            UdpSendPriority.TcpAcknowledgement => _acknowledgement,
            _ => _data
        };
    }

    private bool TryRead(Channel<QueuedUdpFrame> channel, UdpSendPriority priority, out QueuedUdpFrame? frame)
    {
        if (!channel.Reader.TryRead(out frame))
        {
            return false;
        }

        DecrementDepth(priority);
        return true;
    }

    private void SignalReader()
    {
        // Releasing only from zero keeps the count within the semaphore's maximum of 1; callers
        // hold _wakeupGate, so the check and release are not interleaved with another signaller.
        if (_readWakeup.CurrentCount == 0)
        {
            _readWakeup.Release();
        }
    }

    private void IncrementDepth(UdpSendPriority priority)
    {
        switch (priority)
        {
            case UdpSendPriority.Control:
                Interlocked.Increment(ref _controlDepth);
                break;
            case UdpSendPriority.NetworkCritical:
                Interlocked.Increment(ref _criticalDepth);
                break;
            case UdpSendPriority.TcpAcknowledgement:
                Interlocked.Increment(ref _acknowledgementDepth);
                break;
            default:
                Interlocked.Increment(ref _dataDepth);
                break;
        }
    }

    private void DecrementDepth(UdpSendPriority priority)
    {
        switch (priority)
        {
            case UdpSendPriority.Control:
                Interlocked.Decrement(ref _controlDepth);
                break;
            case UdpSendPriority.NetworkCritical:
                Interlocked.Decrement(ref _criticalDepth);
                break;
            case UdpSendPriority.TcpAcknowledgement:
                Interlocked.Decrement(ref _acknowledgementDepth);
                break;
            default:
                Interlocked.Decrement(ref _dataDepth);
                break;
        }
    }

    private void IncrementDrop(UdpSendPriority priority)
    {
        switch (priority)
        {
            case UdpSendPriority.Control:
                Interlocked.Increment(ref _droppedControl);
                break;
            case UdpSendPriority.NetworkCritical:
                Interlocked.Increment(ref _droppedCritical);
                break;
            case UdpSendPriority.TcpAcknowledgement:
                Interlocked.Increment(ref _droppedAcknowledgement);
                break;
            default:
                Interlocked.Increment(ref _droppedData);
                break;
        }
    }

    /// <summary>
    /// Capacities below 1 become 1.
    /// </summary>
    private static Channel<QueuedUdpFrame> Create(int capacity) =>
        Channel.CreateBounded<QueuedUdpFrame>(new BoundedChannelOptions(Math.Max(1, capacity))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });

    /// <summary>
    /// Compare-and-swap loop that raises target to value if it is larger. It retries when another
    /// thread changed target in between. For example, with target 5 and value 7 the exchange stores
    /// 7, while a value of 3 returns at once.
    /// </summary>
    internal static void UpdateMaximum(ref long target, long value)
    {
        while (true)
        {
            var observed = Interlocked.Read(ref target);
            if (value <= observed)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref target, value, observed) == observed)
            {
                return;
            }
        }
    }
}
