/*
 * Keeps Windows awake by sending enable, disable and recover operations to a privileged client,
 * which is allowed only in the Gateway role. Every operation passes through one semaphore, so
 * calls run one at a time. Each reply updates the cached active flag and is replayed to
 * subscribers as lifecycle events. A background loop started in the constructor resends the enable
 * operation every 15 seconds while keep-awake is wanted, and reports a failure once per run of
 * consecutive failures. Disposal stops the loop and clears the active flag.
 */
using PelroTro.Privileged;
using PelroTro.Windows.Power;

namespace PelroTro.Windows.Privileged;

public sealed class PrivilegedKeepAwakeManager : IWindowsKeepAwakeManager, IDisposable
{
    private readonly IPrivilegedClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _reconciliation;
    /// <summary>
    /// Set to 1 by EnableAsync and 0 by DisableAsync; the reconcile loop and reconcile calls read
    /// it to decide whether to send anything.
    /// </summary>
    private int _desired;
    /// <summary>
    /// Set once through Interlocked.Exchange, so the body of Dispose runs at most once.
    /// </summary>
    private int _disposed;
    private bool _active;
    public PrivilegedKeepAwakeManager(IPrivilegedClient client)
    {
        _client = client;
        // The loop starts here, but its first tick comes only after 15 seconds.
        _reconciliation = ReconcileLoopAsync(_stop.Token);
    }
    public bool IsActive => Volatile.Read(ref _active);
    public event EventHandler<PowerLifecycleEvent>? LifecycleEvent;
    public Task RecoverStaleOverrideAsync(CancellationToken cancellationToken = default) =>
        ChangeAsync("power.recover", cancellationToken);
    public Task EnableAsync(CancellationToken cancellationToken = default)
    {
        Volatile.Write(ref _desired, 1);
        return ChangeAsync("power.enable", cancellationToken);
    }
    public Task DisableAsync(CancellationToken cancellationToken = default)
    {
        // Written before waiting on the gate, so a reconcile already queued on the gate sees 0 and
        // sends nothing.
        Volatile.Write(ref _desired, 0);
        return ChangeAsync("power.disable", cancellationToken);
    }
    public Task ReconcileActiveRequestAsync(CancellationToken cancellationToken = default) =>
        ChangeAsync("power.enable", cancellationToken, true);
    private async Task ChangeAsync(
        string operation, CancellationToken token, bool onlyWhenDesired = false)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_client.Role != PrivilegedRole.Gateway)
            throw new UnauthorizedAccessException("Keep-awake belongs to Gateway.");
        await _gate.WaitAsync(token).ConfigureAwait(false);
        // Any failure, cancellation included, clears the active flag before the exception is
        // rethrown.
        try
        {
            // Checked again inside the gate, because DisableAsync may have run while this
            // reconcile call waited.
            if (onlyWhenDesired && Volatile.Read(ref _desired) == 0) return;
            var response = await _client.CallAsync<NetworkEmptyResponse, PowerOperationResponse>(
                operation, new NetworkEmptyResponse(false), token).ConfigureAwait(false);
            // True only when a reconcile call moves the flag from inactive to active, for example
            // after an earlier failure set it to false.
            var recovered = onlyWhenDesired && !IsActive && response.IsActive;
            Volatile.Write(ref _active, response.IsActive);
            foreach (var item in response.Events) LifecycleEvent?.Invoke(this, item);
            if (recovered) LifecycleEvent?.Invoke(this, new PowerLifecycleEvent(
                "power-request.recovered",
                "Служба снова удерживает Windows от сна.", "info", null));
        }
        catch { Volatile.Write(ref _active, false); throw; }
        finally { _gate.Release(); }
    }
    private async Task ReconcileLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        // Keeps repeated errors quiet: only the first failure after startup or after a success
        // raises an event.
        var failed = false;
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                if (Volatile.Read(ref _desired) != 0)
                {
                    try
                    {
                        // Once the stop token is cancelled, cancellation or any other error ends
                        // the loop without raising an event.
                        await ReconcileActiveRequestAsync(token).ConfigureAwait(false);
                        failed = false;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception) when (token.IsCancellationRequested) { return; }
                    catch (Exception error)
                    {
                        if (!failed) LifecycleEvent?.Invoke(this, new PowerLifecycleEvent(
                            "power-request.failed", error.Message, "error", error.GetType().Name));
                        failed = true;
                    }
                }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.Cancel();
        // The token source is disposed only after the loop task has finished, so the loop never
        // reads a disposed source.
        _ = _reconciliation.ContinueWith(
            static (_, state) => ((CancellationTokenSource)state!).Dispose(), _stop,
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        Volatile.Write(ref _active, false);
    }
}
