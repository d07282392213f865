using PelroTro.Core.Routing;
using PelroTro.Core.Versioning;
using PelroTro.MasterApp.ViewModels;
using Xunit;

namespace PelroTro.Tests.App;

public sealed class ConnectRulesTests
{
    [Fact]
    public void LocalRouteOverlap_BlocksPreflightOnlyWhenALocalAddressIsInsideTheRoute()
    {
        var overlap = LocalRouteOverlapPolicy.Evaluate(hasLocalOverlap: true);
        var clear = LocalRouteOverlapPolicy.Evaluate(hasLocalOverlap: false);

        Assert.True(overlap.BlocksPreflight);
        Assert.Equal("block-overlapping-local-subnet", overlap.PolicyName);
        Assert.False(clear.BlocksPreflight);
        Assert.False(clear.RequiresPreferredTunnelRoute);
    }

    [Theory]
    [InlineData("192.168.1.10/24", "192.168.1.0/24", true)]
    [InlineData("192.168.1.10/24", "192.168.1.77/32", true)]
    [InlineData("192.168.0.10/16", "192.168.5.0/24", true)]
    [InlineData("192.168.1.10", "192.168.1.0/24", true)]
    [InlineData("10.0.0.5/24", "192.168.1.0/24", false)]
    [InlineData("192.168.2.10/24", "192.168.1.77/32", false)]
    [InlineData("192.168.1.10/24", "not-a-route", false)]
    [InlineData("fe80::1/64", "192.168.1.0/24", false)]
    public void LanRouteCompatibility_AdapterMustShareTheRouteSubnet(string adapterAddress, string route, bool expected)
    {
        Assert.Equal(expected, LanRouteCompatibility.CanReach([adapterAddress], route));
    }

    [Fact]
    public void LanRouteCompatibility_AnyOfSeveralAddressesIsEnough()
    {
        Assert.True(LanRouteCompatibility.CanReach(["169.254.3.4/16", "172.16.5.9/24"], "172.16.5.0/24"));
        Assert.False(LanRouteCompatibility.CanReach([], "172.16.5.0/24"));
    }

    [Theory]
    [InlineData(true, "gw_a", "GW_A", true)]
    [InlineData(true, "gw_a", "gw_b", false)]
    [InlineData(false, "gw_a", "gw_a", false)]
    [InlineData(true, null, "gw_a", false)]
    [InlineData(true, "gw_a", null, false)]
    public void ClientLan_IsManagedOnlyOverTheActiveConnectionToThatClient(bool connected, string? connectedId, string? selectedId, bool expected)
    {
        Assert.Equal(expected, ClientLanAccessPolicy.CanManage(connected, connectedId, selectedId));
    }

    [Theory]
    [InlineData("1.4.2", "1.4.2", VersionCompatibilityLevel.Exact)]
    [InlineData("1.4.2+build.7", "v1.4.2", VersionCompatibilityLevel.Exact)]
    [InlineData("1.4.2", "1.4.0", VersionCompatibilityLevel.Compatible)]
    [InlineData("1.4.2-beta.1", "1.4.2", VersionCompatibilityLevel.Compatible)]
    [InlineData("1.4.2", "1.5.0", VersionCompatibilityLevel.Warning)]
    [InlineData("2.0", "1.9.9", VersionCompatibilityLevel.Warning)]
    [InlineData("1.4.2", "", VersionCompatibilityLevel.Unknown)]
    [InlineData("1.4.2", "unknown", VersionCompatibilityLevel.Unknown)]
    public void VersionCompatibility_ComparesReleaseLines(string local, string remote, VersionCompatibilityLevel expected)
    {
        Assert.Equal(expected, VersionCompatibility.Evaluate(local, remote, "Client").Level);
    }
}
