using System.Net;
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Diagnostics;

/// <summary>
/// Background monitors of one equipment address: a sample every interval for the
/// requested duration (at most 120 samples), each reported with the whole gap-free
/// sample series. "monitor-stop" ends the monitor with the same MonitorId.
/// </summary>
public sealed class NetworkToolsMonitorJobs
{
    public const int MaximumMonitors = 8;
    public const int MaximumSamples = 120;

    private readonly NetworkToolsService _service;
    private readonly object _sync = new();
    private readonly Dictionary<string, Monitor> _monitors = new(StringComparer.Ordinal);

    public NetworkToolsMonitorJobs(NetworkToolsService service)
    {
        _service = service;
    }

    /// <summary>Starts (or stops) a monitor and returns its first snapshot.</summary>
    public async Task<NetworkToolsResult> StartAsync(
        string commandId,
        NetworkToolsRequest request,
        CancellationToken cancellationToken,
        Func<NetworkToolsResult, DeviceCommandResult, CancellationToken, Task> report)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(report);
        if (!Guid.TryParseExact(request.MonitorId, "N", out var monitorGuid) || monitorGuid == Guid.Empty)
            throw new ArgumentException("Некорректный идентификатор монитора.", nameof(request));
        var monitorId = monitorGuid.ToString("N");

        if (string.Equals(request.Operation, "monitor-stop", StringComparison.OrdinalIgnoreCase))
        {
            Monitor? running;
            lock (_sync) _monitors.Remove(monitorId, out running);
            if (running is not null) await running.StopAsync().ConfigureAwait(false);
            return new NetworkToolsResult
            {
                Operation = "monitor-stop",
                CapturedAtUtc = DateTimeOffset.UtcNow,
                MonitorId = monitorId,
                TotalHostCount = 1
            };
        }

        var targets = NetworkToolsService.ResolveTargets(request);
        if (targets.Count != 1)
            throw new ArgumentException("Монитор наблюдает ровно один IPv4-адрес.", nameof(request));

        var monitor = new Monitor(monitorId, targets[0], request, _service, report, cancellationToken);
        Monitor? replaced;
        lock (_sync)
        {
            _monitors.Remove(monitorId, out replaced);
            if (_monitors.Count >= MaximumMonitors)
                throw new InvalidOperationException($"Одновременно работает не более {MaximumMonitors} мониторов.");
            _monitors[monitorId] = monitor;
        }

        if (replaced is not null) await replaced.StopAsync().ConfigureAwait(false);
        monitor.Start(() =>
        {
            lock (_sync)
            {
                if (_monitors.TryGetValue(monitorId, out var current) && ReferenceEquals(current, monitor))
                    _monitors.Remove(monitorId);
            }
        });
        return monitor.Snapshot;
    }

    /// <summary>Stops every monitor and waits for them to finish.</summary>
    public async Task StopAllAsync()
    {
        Monitor[] monitors;
        lock (_sync)
        {
            monitors = _monitors.Values.ToArray();
            _monitors.Clear();
        }

        await Task.WhenAll(monitors.Select(monitor => monitor.StopAsync())).ConfigureAwait(false);
    }

    /// <summary>Signals every monitor to stop without waiting.</summary>
    public void CancelAll()
    {
        Monitor[] monitors;
        lock (_sync)
        {
            monitors = _monitors.Values.ToArray();
            _monitors.Clear();
        }

        foreach (var monitor in monitors) monitor.Cancel();
    }

    private sealed class Monitor
    {
        private readonly string _id;
        private readonly IPAddress _target;
        private readonly NetworkToolsRequest _request;
        private readonly NetworkToolsService _service;
        private readonly Func<NetworkToolsResult, DeviceCommandResult, CancellationToken, Task> _report;
        private readonly CancellationTokenSource _lifetime;
        private readonly List<NetworkToolsSample> _samples = [];
        private Task _run = Task.CompletedTask;

        public Monitor(
            string id,
            IPAddress target,
            NetworkToolsRequest request,
            NetworkToolsService service,
            Func<NetworkToolsResult, DeviceCommandResult, CancellationToken, Task> report,
            CancellationToken cancellationToken)
        {
            _id = id;
            _target = target;
            _request = request;
            _service = service;
            _report = report;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Snapshot = Build(completed: false);
        }

        public NetworkToolsResult Snapshot { get; private set; }

        public void Start(Action finished) => _run = Task.Run(async () =>
        {
            try
            {
                await RunAsync().ConfigureAwait(false);
            }
            finally
            {
                finished();
            }
        });

        public void Cancel()
        {
            try { _lifetime.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public async Task StopAsync()
        {
            Cancel();
            try { await _run.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        private async Task RunAsync()
        {
            var token = _lifetime.Token;
            var interval = TimeSpan.FromMilliseconds(Math.Clamp(_request.IntervalMilliseconds, 1_000, 60_000));
            var endsAt = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(_request.DurationSeconds, 10, 24 * 3600));
            var timeout = Math.Clamp(_request.TimeoutMilliseconds, 100, 10_000);
            var tcp = string.Equals(_request.MonitorProtocol, "tcp", StringComparison.OrdinalIgnoreCase);
            var port = _request.Ports.FirstOrDefault(value => value is >= 1 and <= 65535);
            var probeRequest = _request with
            {
                Operation = tcp && port > 0 ? "tcp" : "ping",
                Ports = tcp && port > 0 ? [port] : [],
                Tool = NetworkToolType.Probe,
                Mode = NetworkToolsExecutionMode.Foreground,
                ResolveNames = false,
                TimeoutMilliseconds = timeout,
                TimeoutAt = default
            };
            var state = DeviceCommandResult.Succeeded;
            try
            {
                while (_samples.Count < MaximumSamples && DateTimeOffset.UtcNow < endsAt)
                {
                    var started = DateTimeOffset.UtcNow;
                    var result = await _service.RunAsync(probeRequest, token).ConfigureAwait(false);
                    var host = result.Hosts.FirstOrDefault() ??
                        new NetworkToolsHostResult(_target.ToString(), false, "", []);
                    _samples.Add(new NetworkToolsSample(_samples.Count + 1, result.CapturedAtUtc, [host]));
                    var last = _samples.Count >= MaximumSamples || DateTimeOffset.UtcNow + interval >= endsAt;
                    Snapshot = Build(completed: last, host);
                    await Report(last ? DeviceCommandResult.Succeeded : DeviceCommandResult.Accepted).ConfigureAwait(false);
                    if (last) return;
                    var wait = interval - (DateTimeOffset.UtcNow - started);
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                state = DeviceCommandResult.Cancelled;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.Net.Sockets.SocketException)
            {
                state = DeviceCommandResult.Failed;
                Snapshot = Build(completed: true) with { Error = exception.Message };
            }

            Snapshot = Snapshot with { Completed = true, CapturedAtUtc = DateTimeOffset.UtcNow };
            await Report(state).ConfigureAwait(false);
            _lifetime.Dispose();
        }

        private async Task Report(DeviceCommandResult state)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _report(Snapshot, state, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or InvalidOperationException)
            {
                // The next sample carries the whole series again.
            }
        }

        private NetworkToolsResult Build(bool completed, NetworkToolsHostResult? latest = null) => new()
        {
            Operation = "monitor",
            CapturedAtUtc = DateTimeOffset.UtcNow,
            Completed = completed,
            TotalHostCount = 1,
            CheckedHostCount = latest is null ? 0 : 1,
            Hosts = latest is null ? [] : [latest],
            MonitorId = _id,
            Sequence = _samples.Count,
            Samples = _samples.ToArray()
        };
    }
}
