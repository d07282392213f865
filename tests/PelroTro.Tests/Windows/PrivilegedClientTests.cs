/*
 * Covers the input checks of PrivilegedNetworkValidation and how PrivilegedTunnelAdapter drives an
 * IPrivilegedClient. The adapter tests use FakeClient, which records every operation name and
 * request and answers by response type, so the recorded call list is what gets asserted. The file
 * also checks the installer migration rules: the bridge source folder, the readiness receipt and
 * the package path policy.
 */
using PelroTro.Privileged;
using PelroTro.Windows.Privileged;
using Xunit;

namespace PelroTro.Tests.Windows;

public sealed class PrivilegedClientTests
{
    [Theory]
    [InlineData("0.0.0.0/0")]
    [InlineData("127.0.0.0/8")]
    [InlineData("224.0.0.0/4")]
    [InlineData("0.1.2.0/24")]
    [InlineData("not a route")]
    public void Forbidden_or_malformed_routes_are_refused(string route) =>
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.NormalizeRoute(route));

    [Fact]
    public void A_lan_subnet_is_accepted() =>
        Assert.Equal("192.168.10.0/24", PrivilegedNetworkValidation.NormalizeRoute("192.168.10.0/24"));

    /// <summary>
    /// Each value is expected to throw ArgumentException, including the row where allowEmpty is
    /// true, so being allowed to be empty does not let every value through.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("eth0", false)]
    [InlineData("00000000-0000-0000-0000-000000000000", true)]
    public void Interfaces_must_be_real_guids(string value, bool allowEmpty) =>
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.NormalizeInterface(value, allowEmpty));

    /// <summary>
    /// Refused here are limited broadcast, loopback, multicast, a zero-length prefix and an IPv6
    /// address, even though each is otherwise a valid address.
    /// </summary>
    [Theory]
    [InlineData("255.255.255.255", 24)]
    [InlineData("127.0.0.1", 8)]
    [InlineData("239.1.1.1", 24)]
    [InlineData("192.168.10.20", 0)]
    [InlineData("fe80::1", 64)]
    public void Lan_addresses_that_are_not_plain_hosts_are_refused(string address, int prefix) =>
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.ValidateLanAddress(address, prefix));

    [Fact]
    public void Packet_batches_must_hold_complete_ipv4_packets()
    {
        // A 40-byte buffer whose header states 40 bytes passes. The 30-byte slice keeps the
        // header's claim of 40 and fails, and so does a first byte of 0x60 (version 6). One packet
        // passes while a batch of 65 fails.
        var packet = Ipv4(40);
        PrivilegedNetworkValidation.ValidatePackets([packet]);
        var truncated = packet[..30];
        var ipv6 = Ipv4(40);
        ipv6[0] = 0x60;
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.ValidatePackets([truncated]));
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.ValidatePackets([ipv6]));
        Assert.Throws<ArgumentException>(() => PrivilegedNetworkValidation.ValidatePackets(Enumerable.Repeat(packet, 65).ToArray()));
    }

    [Fact]
    public async Task Tunnel_adapter_takes_a_lease_and_sends_route_and_packet_operations_under_it()
    {
        var lease = Guid.NewGuid();
        var client = new FakeClient(PrivilegedRole.Client, new NetworkStartedResponse(lease, Guid.NewGuid()));
        var adapter = new PrivilegedTunnelAdapter(client);
        // Before StartAsync there is no lease, so RequireLease throws.
        Assert.Throws<InvalidOperationException>(() => adapter.RequireLease());

        // ConfigureAsync sends nothing, since the first recorded call is network.start; the CIDR
        // it stores travels in the NetworkStartRequest.
        await adapter.ConfigureAsync("192.168.10.0/24");
        await adapter.StartAsync();
        await adapter.RemoveRouteAsync("192.168.10.0/24");
        // The 70 packets produce two network.write calls, so the adapter splits one large batch
        // across several requests.
        await adapter.WritePacketsAsync(Enumerable.Repeat(Ipv4(20), 70).ToArray());

        Assert.Equal(lease, adapter.RequireLease());
        var start = Assert.IsType<NetworkStartRequest>(client.Calls[0].Request);
        Assert.Equal("192.168.10.0/24", start.Cidr);
        Assert.Equal(new NetworkRouteRequest(lease, "192.168.10.0/24"), client.Calls[1].Request);
        // Every request after start carries the lease returned by the fake, as the route removal
        // request shows.
        Assert.Equal(["network.start", "network.route.remove", "network.write", "network.write"], client.Calls.Select(call => call.Operation));
    }

    [Fact]
    public async Task Restoring_after_the_service_lost_the_lease_starts_a_new_one_and_routes_again()
    {
        var lease = Guid.NewGuid();
        var session = Guid.NewGuid();
        var client = new FakeClient(PrivilegedRole.Engineer, new NetworkStartedResponse(lease, Guid.NewGuid()));
        var adapter = new PrivilegedTunnelAdapter(client);

        // For network.reconcile the fake answers with a lease state of Absent, which makes the
        // adapter start a new lease under the given session id and then add each route again in
        // its original order.
        await adapter.RestoreAsync(session, ["192.168.10.0/24", "10.1.0.0/16"], CancellationToken.None);

        Assert.Equal(["network.reconcile", "network.start", "network.route.add", "network.route.add"], client.Calls.Select(call => call.Operation));
        Assert.Equal(session, Assert.IsType<NetworkStartRequest>(client.Calls[1].Request).LogicalSessionId);
        Assert.Equal(new NetworkRouteRequest(lease, "10.1.0.0/16"), client.Calls[3].Request);
    }

    [Fact]
    public async Task A_service_that_does_not_enforce_the_access_permit_is_refused()
    {
        // With a client of the Gateway role, setting an access permit is refused with
        // NotSupportedException after a normal start.
        var client = new FakeClient(PrivilegedRole.Gateway, new NetworkStartedResponse(Guid.NewGuid(), Guid.NewGuid()));
        var adapter = new PrivilegedTunnelAdapter(client);
        await adapter.StartAsync();
        var now = DateTimeOffset.UtcNow;
        var permit = new PelroTro.Protocol.Sessions.AccessPermitDto(1, Guid.NewGuid().ToString(), "gw_engineer", "gw_gateway",
            now, now.AddMinutes(5), null, 1, ["192.168.10.20"], "full");
        await Assert.ThrowsAsync<NotSupportedException>(() => adapter.SetAccessPermitAsync(permit));
    }

    /// <summary>
    /// Only an engineer folder whose name is 32 hex digits is accepted, in either case. A gateway
    /// folder is refused for the Engineer role, a 16-digit name is refused, and a path that uses
    /// ".." and holds non-hex characters is refused.
    /// </summary>
    [Theory]
    [InlineData("Programs/PelroTro/MigrationBridge/engineer/0123456789abcdef0123456789ABCDEF", true)]
    [InlineData("Programs/PelroTro/MigrationBridge/gateway/0123456789abcdef0123456789abcdef", false)]
    [InlineData("Programs/PelroTro/MigrationBridge/engineer/0123456789abcdef", false)]
    [InlineData("Programs/PelroTro/MigrationBridge/engineer/../engineer/zz23456789abcdef0123456789abcdef", false)]
    public void Migration_bridge_source_must_be_one_role_folder(string relative, bool expected)
    {
        var local = Path.Combine(Path.GetTempPath(), "local");
        Assert.Equal(expected, InstallerMigrationBootstrap.IsExpectedMigrationBridgeSource(
            PrivilegedRole.Engineer, Path.Combine(local, relative), local, null));
    }

    [Fact]
    public void Readiness_receipt_must_match_the_journal_and_the_process()
    {
        var created = new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc);
        // The journal and the receipt share role, version, nonce, identity and count. The receipt
        // must also match the process id 42 and the creation time passed separately.
        var journal = new InstallerMigrationBootstrap.MigrationJournal(PrivilegedRole.Engineer, "2.1.0.5", "nonce-1", "S-1-5-21-1", 1);
        var ready = new InstallerMigrationBootstrap.MigrationReady(42, created, "S-1-5-21-1", 1, PrivilegedRole.Engineer, "2.1.0.5",
            "nonce-1", DateTimeOffset.UtcNow, "installer-current", 7, "payload");

        InstallerMigrationCompletion.ValidateReadinessReceipt(ready, journal, 42, created);
        // A changed nonce, or a process id of 43 instead of 42, makes validation throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => InstallerMigrationCompletion.ValidateReadinessReceipt(ready with { Nonce = "nonce-2" }, journal, 42, created));
        Assert.Throws<InvalidDataException>(() => InstallerMigrationCompletion.ValidateReadinessReceipt(ready, journal, 43, created));
    }

    /// <summary>
    /// A relative path and a path with a colon stream suffix are both refused before any file is
    /// looked at.
    /// </summary>
    [Theory]
    [InlineData("relative/setup.exe")]
    [InlineData("/tmp/pelrotro/setup.exe:stream")]
    public void Installer_paths_must_be_plain_local_paths(string path) =>
        Assert.Throws<InvalidDataException>(() => InstallerPackagePathPolicy.RequireLocalFile(path));

    [Fact]
    public void Installer_paths_through_a_link_are_refused()
    {
        // The real directory passes while the same file reached through the symbolic link is
        // refused. The finally block deletes the temporary tree even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("pelrotro-path-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "real"));
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "real"));
            InstallerPackagePathPolicy.RequireLocalFile(Path.Combine(root, "real", "setup.exe"));
            Assert.Throws<InvalidDataException>(() => InstallerPackagePathPolicy.RequireLocalFile(Path.Combine(root, "link", "setup.exe")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Builds a zeroed IPv4 packet: 0x45 gives version 4 and a 20-byte header, and bytes 2 and 3
    /// hold the total length in big-endian order, so Ipv4(40) writes 0x00 0x28.
    /// </summary>
    private static byte[] Ipv4(int length)
    {
        var packet = new byte[length];
        packet[0] = 0x45;
        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)length;
        return packet;
    }

    private sealed class FakeClient(PrivilegedRole role, NetworkStartedResponse started) : IPrivilegedClient
    {
        public List<(string Operation, object? Request)> Calls { get; } = [];
        public PrivilegedRole Role => role;

        public Task<TResp> CallAsync<TReq, TResp>(string operation, TReq request, CancellationToken cancellationToken)
        {
            Calls.Add((operation, request));
            // The answer is chosen only by the requested response type: the configured start
            // response, an Absent lease snapshot for reconcile, or an empty response for
            // everything else.
            object response = typeof(TResp) == typeof(NetworkStartedResponse) ? started
                : typeof(TResp) == typeof(NetworkLeaseSnapshot) ? new NetworkLeaseSnapshot(Guid.NewGuid(), NetworkLeaseState.Absent, Guid.Empty, Guid.Empty)
                : new NetworkEmptyResponse();
            return Task.FromResult((TResp)response);
        }
    }
}
