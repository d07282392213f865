/*
 * Tests the privileged network backend's lease handling through the same operation names and JSON
 * payloads that a broker call carries. Each test builds backends over one fake Host, which stands
 * in for the adapter factory, the interface configurator, the LAN service and the adapter itself,
 * and which logs some of its calls in order. Assertions compare that exact list, so the order in
 * which the backend removes routes, cleans up and stops the adapter is part of what is checked.
 * One temporary state directory is shared by every backend built in a test, so a second backend
 * sees what the first one recorded.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using PelroTro.Privileged;
using PelroTro.PrivilegedService;
using PelroTro.PrivilegedService.Networking;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Networking.Lan;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Privileged;
using Xunit;

namespace PelroTro.Tests.Service;

public sealed class NetworkLeaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory. Dispose
    /// removes it, and Backend() gives this same path to every backend in the test.
    /// </summary>
    private readonly string _state = Directory.CreateTempSubdirectory("pt-network-").FullName;
    private readonly Host _host = new();
    /// <summary>
    /// The lease owner. OtherEngineer below is a copy whose ProcessId is set to 11, so any
    /// different outcome for it comes from that field alone.
    /// </summary>
    private static readonly NetworkClientIdentity Engineer = new(PrivilegedRole.Engineer, 10, DateTime.UnixEpoch, 1, "S-1-5-21-1");
    private static readonly NetworkClientIdentity OtherEngineer = Engineer with { ProcessId = 11 };

    /// <summary>
    /// The one Host is passed for all three service arguments, so every adapter, configuration and
    /// LAN call lands on the same recorder. Each call builds a new backend over the same state
    /// directory.
    /// </summary>
    private PrivilegedNetworkBackend Backend() => new(_host, _host, _host, _state, NullLoggerFactory.Instance);

    /// <summary>
    /// Wraps the payload as a JSON element, runs the named operation and deserialises the reply
    /// into T. Exceptions from ExecuteAsync pass straight through, which the ThrowsAsync checks
    /// rely on. Because of the null-forgiving operator, a null reply comes back as null.
    /// </summary>
    private static async Task<T> Call<T>(PrivilegedNetworkBackend backend, string operation,
        NetworkClientIdentity owner, object payload) =>
        (await backend.ExecuteAsync(operation, owner, BrokerContract.Element(payload), CancellationToken.None))
        .Deserialize<T>(BrokerContract.Json)!;

    [Fact]
    public async Task Lease_belongs_to_the_process_that_started_it()
    {
        var backend = Backend();
        var started = await Call<NetworkStartedResponse>(backend, "network.start", Engineer,
            new NetworkStartRequest("10.20.0.0/16", Guid.NewGuid()));

        // The start reply carries the epoch of the backend that served it.
        Assert.Equal(backend.ServiceEpoch, started.ServiceEpoch);
        Assert.Equal(NetworkLeaseState.Active, (await Call<NetworkLeaseSnapshot>(backend, "network.status", Engineer,
            new NetworkLeaseRequest(started.LeaseId))).State);
        // A different process asking for status gets a snapshot marked OwnerMismatch, not an
        // exception. The calls below, which would change this lease or start another one, do throw
        // for that process.
        Assert.Equal(NetworkLeaseState.OwnerMismatch, (await Call<NetworkLeaseSnapshot>(backend, "network.status",
            OtherEngineer, new NetworkLeaseRequest(started.LeaseId))).State);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call<NetworkEmptyResponse>(backend,
            "network.route.add", OtherEngineer, new NetworkRouteRequest(started.LeaseId, "10.30.0.0/16")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call<NetworkStartedResponse>(backend,
            "network.start", OtherEngineer, new NetworkStartRequest("10.20.0.0/16", Guid.NewGuid())));
    }

    [Fact]
    public async Task Exited_owner_is_released_and_a_crashed_run_is_cleaned_up_on_recovery()
    {
        var backend = Backend();
        var lease = (await Call<NetworkStartedResponse>(backend, "network.start", Engineer,
            new NetworkStartRequest("10.20.0.0/16", Guid.NewGuid()))).LeaseId;
        // Records a route on the lease, so that recovery and release both have a route to remove.
        await Call<NetworkEmptyResponse>(backend, "network.route.add", Engineer, new NetworkRouteRequest(lease, "10.30.0.0/16"));

        // The service dies here: a new run finds the recorded route and adapter and removes them.
        await Backend().RecoverProtectedStateAsync(CancellationToken.None);
        // The recovering backend removes the route first and then cleans up the adapter by the
        // name Host reports from GetStatusAsync. It never calls StopAsync.
        Assert.Equal(["route- 10.30.0.0/16", "cleanup PelroTro L3"], _host.Commands);

        // Cleared so that the next assertion sees only what the release does.
        _host.Commands.Clear();
        // The first backend still holds the lease in memory. Releasing its owner removes the route
        // again and then stops the adapter.
        await backend.ReleaseOwnerAsync(Engineer);
        Assert.False(backend.HasOwnerResources(Engineer));
        Assert.Equal(["route- 10.30.0.0/16", "stop"], _host.Commands);
    }

    [Fact]
    public async Task Started_adapter_is_stopped_when_its_status_cannot_be_read()
    {
        // Makes GetStatusAsync throw. The backend reaches that call only after it has already
        // started the adapter.
        _host.StatusFailure = "адаптер не отвечает";

        await Assert.ThrowsAsync<InvalidOperationException>(() => Call<NetworkStartedResponse>(Backend(), "network.start",
            Engineer, new NetworkStartRequest("10.20.0.0/16", Guid.NewGuid())));

        // The failed start leaves exactly one command behind: the adapter is stopped, and no route
        // or cleanup command is recorded.
        Assert.Equal(["stop"], _host.Commands);
    }

    [Fact]
    public async Task Read_returns_the_queued_packets_without_waiting_for_more()
    {
        var backend = Backend();
        var lease = (await Call<NetworkStartedResponse>(backend, "network.start", Engineer,
            new NetworkStartRequest("10.20.0.0/16", Guid.NewGuid()))).LeaseId;
        _host.Incoming.Enqueue(new byte[20]);
        _host.Incoming.Enqueue(new byte[40]);

        // The 3-second limit is shorter than the 5-second wait Host.ReadPacketAsync makes on an
        // empty queue. The call therefore finishes in time only if the read returns once it has
        // taken the two queued packets, without trying another read.
        var read = await Call<NetworkPacketsResponse>(backend, "network.read", Engineer, new NetworkReadRequest(lease))
            .WaitAsync(TimeSpan.FromSeconds(3));

        Assert.Equal([20, 40], read.Packets.Select(packet => packet.Length));
    }

    /// <summary>
    /// The recursive delete also removes any state files the backends wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_state, true);

    /// <summary>
    /// Recording fake. Calls that change adapter, address or route state do nothing except those
    /// that go through Record.
    /// </summary>
    private sealed class Host : IPrivilegedNetworkAdapterFactory, IWindowsInterfaceConfigurator, ILanAdapterService,
        IPacketTunnelAdapter
    {
        public List<string> Commands { get; } = [];
        /// <summary>
        /// Reports every probe check as passing.
        /// </summary>
        public WintunRuntimeProbeResult ProbeWintun() => new(true, true, true, true, "wintun.dll", "");
        /// <summary>
        /// Returns itself as the adapter only for the Client role and throws for any other role.
        /// </summary>
        public IPacketTunnelAdapter Create(PrivilegedRole role, NetworkStartRequest request) =>
            role == PrivilegedRole.Client ? this : throw new UnauthorizedAccessException();
        public void UpdateGatewayConfiguration(IPacketTunnelAdapter adapter, NetworkStartRequest request) { }
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public string? StatusFailure { get; set; }
        /// <summary>
        /// The throw sits in the expression itself, so when StatusFailure is set the call throws
        /// before any Task is returned.
        /// </summary>
        public Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
            StatusFailure is null ? Task.FromResult(new TunnelAdapterStatus(true, "PelroTro L3", "100.64.0.2/30", "up"))
                : throw new InvalidOperationException(StatusFailure);
        public Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken = default) => Record("stop");
        public Queue<byte[]> Incoming { get; } = new();
        /// <summary>
        /// A queued packet comes back at once. On an empty queue the method waits 5 seconds, or
        /// until cancelled, and then returns null.
        /// </summary>
        public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default)
        {
            if (Incoming.TryDequeue(out var packet)) return packet;
            // Like the native adapters: an empty read waits a while for the next packet.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            return null;
        }
        public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ConfigureAddressAsync(string adapterName, string localAddressCidr, int mtu, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RemoveAddressAsync(string adapterName, string localAddressCidr, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task EnsureRouteAsync(string adapterName, string destinationCidr, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RemoveRouteAsync(string adapterName, string destinationCidr, CancellationToken cancellationToken = default) => Record("route- " + destinationCidr);
        public Task CleanupAdapterAsync(string adapterName, CancellationToken cancellationToken = default) => Record("cleanup " + adapterName);
        /// <summary>
        /// Members the lease tests must not reach throw NotSupportedException, so any such call
        /// fails the test.
        /// </summary>
        public LanNetworkSnapshot CaptureSnapshot(IEnumerable<string>? publishedRoutes = null, string? selectedInterfaceId = null) => throw new NotSupportedException();
        public Task<TemporaryLanAddressState> ApplyTemporaryAddressAsync(string interfaceId, string address, int prefixLength, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        /// <summary>
        /// Recorded so that an unexpected restore would show up in the exact command lists the
        /// tests compare.
        /// </summary>
        public Task RestoreTemporaryAddressAsync(CancellationToken cancellationToken = default) => Record("lan-restore");
        /// <summary>
        /// Reports that no temporary LAN address is in effect.
        /// </summary>
        public TemporaryLanAddressState? GetTemporaryAddressState() => null;
        public Task<IReadOnlyList<LanScanReply>> ScanSubnetAsync(string interfaceId, string cidr, string? preferredTarget = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        /// <summary>
        /// Appends the command and completes synchronously, so the order in Commands is the order
        /// of the calls.
        /// </summary>
        private Task Record(string command)
        {
            Commands.Add(command);
            return Task.CompletedTask;
        }
    }
}
