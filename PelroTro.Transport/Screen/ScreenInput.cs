/*
 * Defines viewer input commands and the pieces that carry and check them: a bounded queue, a
 * per-channel sequence validator and trackers of what is held down. TryEnqueue merges consecutive
 * moves and evicts lower-priority items when full, and each append releases a semaphore that
 * DequeueAsync awaits. An item may carry a TaskCompletionSource, which is set to false when the
 * item is replaced, evicted or discarded by Complete. The validator accepts only strictly rising
 * sequences within one session, channel and epoch. The pressed-state types record held keys and
 * buttons and can drain or reset them.
 */
namespace PelroTro.Transport.Screen;

public readonly record struct ScreenInputCommand(
    ScreenInputKind Kind,
    int SurfaceX = 0,
    int SurfaceY = 0,
    ScreenMouseButton Button = ScreenMouseButton.None,
    int WheelDelta = 0,
    int ScanCode = 0,
    bool Extended = false,
    bool Repeat = false)
{
    /// <summary>
    /// These ranges depend on the declared order of ScreenInputKind. Pointer kinds run from
    /// MouseMove to just before KeyDown. Critical kinds are both button events plus KeyDown through
    /// ReleaseAll. Low priority means MouseMove plus the kinds strictly between MouseButtonUp and
    /// KeyDown.
    /// </summary>
    public bool IsPointer => Kind is >= ScreenInputKind.MouseMove and < ScreenInputKind.KeyDown;
    public bool IsKeyboard => Kind is ScreenInputKind.KeyDown or ScreenInputKind.KeyUp;
    public bool IsCritical => Kind is ScreenInputKind.MouseButtonDown or ScreenInputKind.MouseButtonUp
        or >= ScreenInputKind.KeyDown and <= ScreenInputKind.ReleaseAll;
    public bool IsCoalescible => Kind == ScreenInputKind.MouseMove;
    public bool IsLowPriority => Kind is ScreenInputKind.MouseMove
        or > ScreenInputKind.MouseButtonUp and < ScreenInputKind.KeyDown;
}

internal readonly record struct QueuedScreenInput(
    ScreenInputCommand Command,
    System.Threading.Tasks.TaskCompletionSource<bool>? Completion = null);

public sealed class BoundedScreenInputQueue
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly List<QueuedScreenInput> _items = [];
    /// <summary>
    /// Released once per appended item, but Complete clears items without taking signals back, so
    /// the count can exceed the items held.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _available = new(0);
    private bool _completed;

    public BoundedScreenInputQueue(int capacity = 256)
    {
        // Capacity must be 8..4096 (default 256).
        if (capacity is < 8 or > 4096) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    public long DroppedMoves { get; private set; }
    public long DroppedWheel { get; private set; }
    public long CriticalOverflows { get; private set; }
    public int Count
    {
        get { lock (_gate) return _items.Count; }
    }

    internal bool TryEnqueue(ScreenInputCommand command, System.Threading.Tasks.TaskCompletionSource<bool>? completion = null)
    {
        lock (_gate)
        {
            if (_completed) return false;
            // Only the tail is merged, so two moves separated by a click both stay. The replaced
            // waiter gets false, and no signal is released because the item count is unchanged.
            if (command.IsCoalescible && _items.Count > 0 && _items[^1].Command.IsCoalescible)
            {
                _items[^1].Completion?.TrySetResult(false);
                _items[^1] = new QueuedScreenInput(command, completion);
                DroppedMoves++;
                return true;
            }
            if (_items.Count >= _capacity)
            {
                // When full, a critical command evicts the first low-priority item. A kind between
                // MouseButtonUp and KeyDown evicts the first move, and any other kind evicts
                // nothing. For example, with a move at index 2, KeyDown removes it, appends at the
                // tail and adds 1 to DroppedMoves.
                var drop = command.IsCritical
                    ? _items.FindIndex(item => item.Command.IsLowPriority)
                    : command.Kind is > ScreenInputKind.MouseButtonUp and < ScreenInputKind.KeyDown
                        ? _items.FindIndex(item => item.Command.IsCoalescible)
                        : -1;
                if (drop >= 0)
                {
                    var dropped = _items[drop];
                    dropped.Completion?.TrySetResult(false);
                    if (dropped.Command.IsCoalescible) DroppedMoves++;
                    else DroppedWheel++;
                    _items.RemoveAt(drop);
                    _items.Add(new QueuedScreenInput(command, completion));
                    return true;
                }
                // The rejected command's own completion is left untouched; the false return is the
                // signal.
                if (command.IsCritical) CriticalOverflows++;
                else if (command.IsCoalescible) DroppedMoves++;
                else DroppedWheel++;
                return false;
            }
            _items.Add(new QueuedScreenInput(command, completion));
            _available.Release();
            return true;
        }
    }

    internal async ValueTask<QueuedScreenInput> DequeueAsync(System.Threading.CancellationToken token)
    {
        // The wait happens outside the lock; a signal left over after Complete finds the list
        // empty, which surfaces as cancellation.
        await _available.WaitAsync(token).ConfigureAwait(false);
        lock (_gate)
        {
            if (_items.Count == 0) throw new OperationCanceledException(token);
            var item = _items[0];
            _items.RemoveAt(0);
            return item;
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Every pending completion gets false, and later TryEnqueue calls
    /// return false; no semaphore signal is released here.
    /// </summary>
    public void Complete()
    {
        lock (_gate)
        {
            if (_completed) return;
            _completed = true;
            foreach (var item in _items) item.Completion?.TrySetResult(false);
            _items.Clear();
        }
    }
}

public sealed class ScreenInputEpochValidator
{
    /// <summary>
    /// Nothing in this class reassigns the identity after construction.
    /// </summary>
    private ScreenChannelIdentity _identity;
    private long _lastSequence;
    public ScreenInputEpochValidator(ScreenChannelIdentity identity) => _identity = identity;
    public long StaleDrops { get; private set; }
    public long SequenceGaps { get; private set; }
    public bool Accept(string sessionId, string channelId, string epoch, long sequence)
    {
        // All three ids must match by ordinal comparison, and the sequence must exceed the last
        // one accepted: after 10, both 10 and 9 count as stale.
        if (!string.Equals(_identity.SessionId, sessionId, StringComparison.Ordinal)
            || !string.Equals(_identity.ChannelId, channelId, StringComparison.Ordinal)
            || !string.Equals(_identity.Epoch, epoch, StringComparison.Ordinal)
            || sequence <= Volatile.Read(ref _lastSequence))
        {
            StaleDrops++;
            return false;
        }
        var previous = Interlocked.Exchange(ref _lastSequence, sequence);
        // After 10, accepting 14 adds 3 gaps; the first accepted sequence adds none because the
        // previous value is 0.
        if (previous > 0 && sequence > previous + 1) SequenceGaps += sequence - previous - 1;
        return true;
    }
}

public sealed class ScreenPressedStateTracker
{
    /// <summary>
    /// Keys are keyed by scan code plus extended flag, so the same code with and without the flag
    /// are distinct; repeated downs are no-ops.
    /// </summary>
    private readonly HashSet<(int ScanCode, bool Extended)> _keys = [];
    private readonly HashSet<ScreenMouseButton> _buttons = [];

    public int KeyCount => _keys.Count;
    public int ButtonCount => _buttons.Count;
    public bool IsKeyDown(int scanCode, bool extended) => _keys.Contains((scanCode, extended));
    public bool IsButtonDown(ScreenMouseButton button) => _buttons.Contains(button);
    public void KeyDown(int scanCode, bool extended) => _keys.Add((scanCode, extended));
    public void KeyUp(int scanCode, bool extended) => _keys.Remove((scanCode, extended));
    public void ButtonDown(ScreenMouseButton button) => _buttons.Add(button);
    public void ButtonUp(ScreenMouseButton button) => _buttons.Remove(button);

    /// <summary>
    /// Returns copies and then empties both sets; the set enumeration order is not specified.
    /// </summary>
    public ((int ScanCode, bool Extended)[] Keys, ScreenMouseButton[] Buttons) Drain()
    {
        var result = (_keys.ToArray(), _buttons.ToArray());
        _keys.Clear();
        _buttons.Clear();
        return result;
    }
}

/// <summary>
/// Record of which viewer-originated keys and buttons were sent
/// for the active Screen channel.
/// </summary>
public sealed class ScreenViewerSentInputState
{
    private readonly ScreenPressedStateTracker _pressed = new();
    private bool _hasPointer;
    private int _pointerX;
    private int _pointerY;

    public void RecordPointer(int x, int y)
    {
        _pointerX = x;
        _pointerY = y;
        _hasPointer = true;
    }

    public void RecordButtonDown(ScreenMouseButton button, int x, int y)
    {
        RecordPointer(x, y);
        _pressed.ButtonDown(button);
    }

    public bool IsButtonDown(ScreenMouseButton button) => _pressed.IsButtonDown(button);

    /// <summary>
    /// Fails unless the button is recorded as down or a position is known. Without a mapped point
    /// it uses the last one: down at (10,20), then up gives MouseButtonUp at (10,20). It does not
    /// clear the button, so RecordButtonUp must follow.
    /// </summary>
    public bool TryCreateButtonUp(ScreenMouseButton button, bool hasMappedPoint, int x, int y, out ScreenInputCommand command)
    {
        command = default;
        if (!_pressed.IsButtonDown(button)) return false;
        if (hasMappedPoint) RecordPointer(x, y);
        if (!_hasPointer) return false;
        command = new ScreenInputCommand(ScreenInputKind.MouseButtonUp, _pointerX, _pointerY, button);
        return true;
    }

    public void RecordButtonUp(ScreenMouseButton button) => _pressed.ButtonUp(button);
    public bool IsKeyDown(int scanCode, bool extended) => _pressed.IsKeyDown(scanCode, extended);
    public void RecordKeyDown(int scanCode, bool extended) => _pressed.KeyDown(scanCode, extended);
    public void RecordKeyUp(int scanCode, bool extended) => _pressed.KeyUp(scanCode, extended);

    /// <summary>
    /// The drained arrays are discarded; afterwards TryCreateButtonUp fails for every button until
    /// new downs are recorded.
    /// </summary>
    public void Reset()
    {
        _pressed.Drain();
        _hasPointer = false;
        _pointerX = _pointerY = 0;
    }
}
