/*
 * Checks the LAN adapter rules through static helpers on WindowsLanAdapterService and
 * LanNetworkCommandRunner, plus one pass through ClientLanManagementService backed by in-memory
 * fakes. The helpers covered are temporary-address reuse, adapter and route diagnosis, scan target
 * ordering and ping output parsing. The Adapter and Temporary builders default to one shared
 * adapter id and index, so each case changes only the field it tests.
 */
using System.Net.NetworkInformation;
using PelroTro.Core.Configuration;
using PelroTro.Core.Routing;
using PelroTro.Transport.Configuration;
using PelroTro.Windows.Networking.Lan;
using Xunit;

namespace PelroTro.Tests.Windows;

public sealed class LanRulesTests
{
    /// <summary>
    /// Shared adapter id used by the Adapter and Temporary defaults and by the gateway options, so
    /// a match only depends on the field a case overrides.
    /// </summary>
    private const string LanId = "{8D4E5F6A-1B2C-4D3E-9F80-112233445566}";

    /// <summary>
    /// Each address is written as "ip/prefix" and split on the slash into a LanIpv4Address; an
    /// entry without a slash would fail in the indexer. Gateway and DNS lists are fixed to
    /// 192.168.10.1.
    /// </summary>
    internal static LanAdapterDescriptor Adapter(string id = LanId, int index = 7, OperationalStatus status = OperationalStatus.Up,
        bool isVirtual = false, params string[] addresses) =>
        new(id, index, "Ethernet", "Intel(R) Ethernet", status, NetworkInterfaceType.Ethernet, isVirtual,
            addresses.Select(address => new LanIpv4Address(address.Split('/')[0], int.Parse(address.Split('/')[1]))).ToArray(),
            ["192.168.10.1"], ["192.168.10.1"], true, true);

    private static TemporaryLanAddressState Temporary(bool ours = true, string id = LanId, int index = 7, int prefix = 24) =>
        new(id, index, "192.168.10.250", prefix, ours, DateTimeOffset.UtcNow);

    public static TheoryData<TemporaryLanAddressState?, string[], bool> ReuseCases => new()
    {
        { Temporary(), ["192.168.10.5/24", "192.168.10.250/24"], true },
        { Temporary(ours: false), ["192.168.10.250/24"], false },
        { Temporary(id: "{00000000-1B2C-4D3E-9F80-112233445566}"), ["192.168.10.250/24"], false },
        { Temporary(index: 8), ["192.168.10.250/24"], false },
        { Temporary(), ["192.168.10.5/24"], false },
        { Temporary(prefix: 16), ["192.168.10.250/16"], false },
        { null, ["192.168.10.250/24"], false }
    };

    [Theory]
    [MemberData(nameof(ReuseCases))]
    public void Temporary_address_is_reused_only_when_ours_on_this_adapter_and_still_present(
        TemporaryLanAddressState? state, string[] addresses, bool expected) =>
        Assert.Equal(expected, WindowsLanAdapterService.CanReuseTemporaryAddressState(
            state, Adapter(addresses: addresses), "192.168.10.250", 24));

    [Fact]
    public void Client_snapshot_reports_the_active_temporary_address_and_adapter_addresses()
    {
        // The adapter id is lower-cased while the state and options use upper case, so the
        // expected active result shows that the id match ignores letter case.
        var adapter = Adapter(LanId.ToLowerInvariant(), addresses: ["192.168.10.250/24"]);
        var service = new FakeLanService(adapter, Temporary());
        var gateway = new FakeGatewayConfiguration(new GatewayOptions
        {
            LanInterfaceId = LanId,
            PublishedSubnet = "192.168.10.0/24",
            LanTemporaryAddress = "192.168.10.250",
            LanTemporaryPrefixLength = 24
        });

        var snapshot = new ClientLanManagementService(service, gateway).CaptureSnapshot();

        Assert.True(snapshot.TemporaryAddressActive);
        // The management service passes the gateway's published subnet to CaptureSnapshot, and the
        // fake records it as the route list.
        Assert.Equal(["192.168.10.0/24"], service.Routes);
        Assert.Equal(["192.168.10.250/24"], Assert.Single(snapshot.Adapters).Ipv4Addresses);
    }

    [Fact]
    public void Diagnose_reports_a_missing_selected_adapter()
    {
        // The selected id matches no adapter, so only the not-found issue is reported and no route
        // checks follow.
        var issues = WindowsLanAdapterService.Diagnose([Adapter(addresses: ["192.168.10.5/24"])], ["192.168.10.0/24"],
            "{11111111-2222-3333-4444-555555555555}");
        Assert.Equal("LAN_ADAPTER_NOT_FOUND", Assert.Single(issues).Code);
    }

    [Fact]
    public void Diagnose_reports_a_disconnected_virtual_adapter_without_the_route_and_a_bad_route()
    {
        var selected = Adapter(status: OperationalStatus.Down, isVirtual: true, addresses: ["10.0.0.5/24"]);
        var other = Adapter("{99999999-2222-3333-4444-555555555555}", 9, addresses: ["192.168.10.7/24"]);

        var codes = WindowsLanAdapterService.Diagnose([selected, other], ["192.168.10.0/24", "192.168.300.0/24"], LanId)
            .Select(issue => issue.Code).ToArray();

        Assert.Equal(["LAN_ROUTE_INVALID", "LAN_ADAPTER_DOWN", "LAN_ADAPTER_VIRTUAL", "LAN_ROUTE_NOT_ON_ADAPTER", "LAN_ROUTE_ON_OTHER_ADAPTER"], codes);
    }

    [Theory]
    [InlineData(new[] { "192.168.10.5/24" }, "LAN_ADAPTER_AUTO")]
    [InlineData(new[] { "10.1.1.1/24" }, "LAN_ADAPTER_NOT_SELECTED")]
    public void Without_a_selection_the_adapter_holding_the_route_is_proposed(string[] addresses, string code)
    {
        var issues = WindowsLanAdapterService.Diagnose([Adapter(addresses: addresses)], ["192.168.10.0/24"], "");
        Assert.Equal(code, Assert.Single(issues).Code);
    }

    [Fact]
    public void Scan_targets_put_the_preferred_host_first_and_skip_network_broadcast_and_source()
    {
        Assert.True(CidrBlock.TryParse("192.168.10.0/29", out var block));
        var targets = WindowsLanAdapterService.EnumerateScanTargets(block!, "192.168.10.1", "192.168.10.6");
        Assert.Equal(["192.168.10.6", "192.168.10.2", "192.168.10.3", "192.168.10.4", "192.168.10.5"], targets);
    }

    [Theory]
    [InlineData("Reply from 192.168.10.20: bytes=32 time=3ms TTL=64", true, 3L)]
    [InlineData("Reply from 192.168.10.20: bytes=32 time<1ms TTL=128", true, 0L)]
    [InlineData("Ответ от 192.168.10.20: число байт=32 время=12мс TTL=64", true, 12L)]
    [InlineData("Reply from 192.168.10.1: Destination host unreachable.", false, null)]
    [InlineData("Reply from 192.168.10.200: bytes=32 time=1ms TTL=64", false, null)]
    [InlineData("Request timed out.", false, null)]
    public void Ping_output_counts_only_a_reply_from_the_target(string line, bool responded, long? roundtrip)
    {
        var output = "\r\nPinging 192.168.10.20 from 192.168.10.250 with 32 bytes of data:\r\n" + line + "\r\n\r\nPing statistics";
        Assert.Equal((responded, roundtrip), LanNetworkCommandRunner.ParsePingOutput(output, "192.168.10.20"));
    }

    /// <summary>
    /// Only snapshot capture and state lookup are supported; every action method throws, so the
    /// snapshot test would fail if it tried to change the adapter.
    /// </summary>
    private sealed class FakeLanService(LanAdapterDescriptor adapter, TemporaryLanAddressState? state) : ILanAdapterService
    {
        public string[] Routes { get; private set; } = [];

        public LanNetworkSnapshot CaptureSnapshot(IEnumerable<string>? publishedRoutes = null, string? selectedInterfaceId = null)
        {
            Routes = publishedRoutes?.ToArray() ?? [];
            return new(DateTimeOffset.UtcNow, [adapter], []);
        }

        public TemporaryLanAddressState? GetTemporaryAddressState() => state;
        public Task<TemporaryLanAddressState> ApplyTemporaryAddressAsync(string interfaceId, string address, int prefixLength, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RestoreTemporaryAddressAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<LanScanReply>> ScanSubnetAsync(string interfaceId, string cidr, string? preferredTarget = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns fixed options; Changed ignores subscribers, so no change is ever raised, and Apply
    /// throws.
    /// </summary>
    internal sealed class FakeGatewayConfiguration(GatewayOptions options) : IGatewayRuntimeConfiguration
    {
        public GatewayOptions Current => options;
        public event EventHandler? Changed { add { } remove { } }
        public GatewayOptions Apply(GatewayLocalSettings settings) => throw new NotSupportedException();
    }
}
