using PelroTro.Core.Versioning;
using PelroTro.MasterApp.ViewModels;
using Xunit;

namespace PelroTro.Tests.App;

public sealed class SiteItemViewModelTests
{
    [Theory]
    [InlineData(true, "gw_site1", "Client: online", "#22C55E")]
    [InlineData(false, "gw_site1", "Client: offline", "#EAB308")]
    [InlineData(true, "gw_engineer", "Этот компьютер", "#22C55E")]
    public void ClientStatus_FollowsOnlineStateAndThisComputer(bool online, string gatewayId, string text, string brush)
    {
        var item = AppTestData.Item(AppTestData.Site(gatewayId, online));

        Assert.Equal(text, item.ClientStatusText);
        Assert.Equal(brush, item.ClientStatusBrush);
    }

    [Theory]
    [InlineData("", "Котельная")]
    [InlineData("  Насосная  ", "Насосная")]
    public void Name_IsTheLocalNameOrTheServerName(string localName, string expected)
    {
        Assert.Equal(expected, AppTestData.Item(AppTestData.Site(), localName).Name);
    }

    [Fact]
    public void NetworkIssue_ReadyFallbackAndReboot()
    {
        var ready = AppTestData.Item(AppTestData.Site());
        Assert.False(ready.HasNetworkIssue);
        Assert.Equal("Сетевой транспорт готов", ready.NetworkIssueTitle);
        Assert.Equal("#22C55E", ready.NetworkIssueBrush);

        var idle = AppTestData.Item(AppTestData.Site(networkStatus: "Idle"));
        Assert.Equal("Сетевой транспорт ожидает подключения", idle.NetworkIssueTitle);
        Assert.Equal("#9CA3AF", idle.NetworkIssueBrush);

        var fallback = AppTestData.Item(AppTestData.Site(networkStatus: "Fallback", networkErrorCode: "WINDIVERT_FAILED", fallback: true, requiresReboot: true));
        Assert.True(fallback.HasNetworkIssue);
        Assert.True(fallback.HasClientError);
        Assert.Equal("Резервный режим · WINDIVERT_FAILED", fallback.NetworkIssueTitle);
        Assert.Equal("#EF4444", fallback.NetworkIssueBrush);
        Assert.StartsWith("Сначала перезапустите Client", fallback.NetworkIssueAction);
    }

    [Fact]
    public void RoutesLanAndConnectability_AreTakenFromTheServerRecord()
    {
        var item = AppTestData.Item(AppTestData.Site(routes: ["192.168.1.0/24", "10.0.0.0/8", "192.168.1.0/24"]));

        Assert.Equal(["192.168.1.0/24", "10.0.0.0/8"], item.PublishedRoutes);
        Assert.Equal("192.168.1.0/24", item.PublishedSubnet);
        Assert.Equal("доступна (192.168.1.20), 12 мс", item.LanStatusSummary);
        Assert.True(item.IsConnectableClient);
        Assert.False(AppTestData.Item(AppTestData.Site(capabilities: ["embedded-gateway"])).IsConnectableClient);
    }

    [Fact]
    public void VersionWarning_AppearsOnlyWhenVersionsDiffer()
    {
        var same = AppTestData.Item(AppTestData.Site(agentVersion: BuildVersion.Current));
        Assert.False(same.HasVersionWarning);
        Assert.Equal(VersionCompatibilityLevel.Exact, same.VersionCompatibility.Level);
        Assert.Equal(string.Empty, same.VersionWarningText);

        var unknown = AppTestData.Item(AppTestData.Site(agentVersion: null));
        Assert.False(unknown.CanForceUpdate);
        Assert.Equal(VersionCompatibilityLevel.Unknown, unknown.VersionCompatibility.Level);
    }
}
