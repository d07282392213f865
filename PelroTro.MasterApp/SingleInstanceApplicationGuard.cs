namespace PelroTro.MasterApp;

/// <summary>
/// Keeps one Engineer per user session: a named mutex marks the primary instance, and a named
/// event lets a second start ask the primary to bring its window forward.
/// </summary>
public sealed class SingleInstanceApplicationGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly bool _ownsMutex;
    private readonly EventWaitHandle _activationEvent;
    private RegisteredWaitHandle? _activationRegistration;
    private bool _disposed;

    private SingleInstanceApplicationGuard(Mutex mutex, bool ownsMutex, EventWaitHandle activationEvent)
    {
        _mutex = mutex;
        _ownsMutex = ownsMutex;
        _activationEvent = activationEvent;
    }

    /// <summary>True when this process became the primary instance; the guard is returned either way.</summary>
    public static bool TryAcquire(string name, out SingleInstanceApplicationGuard guard)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // With initiallyOwned, this thread holds the mutex only when createdNew is true. If the
        // name already existed, ownership is not granted, so a zero-timeout wait tries to take it.
        var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
        var owns = createdNew;
        if (!owns)
        {
            try
            {
                // Succeeds only if no other process currently holds the mutex.
                owns = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous primary exited without releasing the mutex: this process takes over.
                owns = true;
            }
        }

        // Every instance opens the same auto-reset event. A second start sets it, and each signal
        // releases one wait on the primary.
        var activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
        // The guard is returned even when not primary, so the caller can signal the primary and
        // then dispose it.
        guard = new SingleInstanceApplicationGuard(mutex, owns, activationEvent);
        return owns;
    }

    /// <summary>Asks the primary instance to show its main window.</summary>
    public void SignalPrimaryInstance()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _activationEvent.Set();
    }

    /// <summary>Runs <paramref name="activate"/> each time another start signals this (primary) instance.</summary>
    public void StartActivationListener(Action activate)
    {
        ArgumentNullException.ThrowIfNull(activate);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the primary listens, and it registers at most once.
        if (!_ownsMutex || _activationRegistration is not null)
        {
            return;
        }

        _activationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _activationEvent,
            (_, timedOut) =>
            {
                // Runs on a thread-pool thread, so activate has to marshal to the UI thread
                // itself.
                if (!timedOut && !_disposed)
                {
                    activate();
                }
            },
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unregistered before the event is disposed, so no wait stays registered on a closed
        // handle.
        _activationRegistration?.Unregister(null);
        _activationEvent.Dispose();
        if (_ownsMutex)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the one that acquired it; the OS frees it when the process exits.
            }
        }

        _mutex.Dispose();
    }
}
