using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Runtime;
using PelroTro.MasterApp.Connections;
using Xunit;

namespace PelroTro.Tests.App;

public sealed class MasterConnectionStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelrotro-app-" + Guid.NewGuid().ToString("N"));

    private MasterConnectionStore NewStore() => new(new RuntimePathBuilder(), Options.Create(new RuntimePathsOptions
    {
        BaseDirectory = _root,
        LogDirectory = Path.Combine(_root, "logs"),
        CacheDirectory = Path.Combine(_root, "cache")
    }));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void FavouriteNameAndRoutes_ArePersistedAndReadBackByANewStore()
    {
        var store = NewStore();
        var site = AppTestData.Item(AppTestData.Site());
        var profile = store.UpsertFromSite(site, markOpened: true);
        Assert.Equal("Котельная", profile.LocalName);
        Assert.NotNull(profile.LastOpenedAtUtc);
        Assert.Null(profile.LastConnectedAtUtc);

        profile.IsFavorite = true;
        profile.LocalName = "Котельная №2";
        profile.Routes = [new MasterConnectionRoute { Destination = "192.168.1.0/24", Note = "АСУ" }, new MasterConnectionRoute { Destination = "10.10.0.5/32", Note = "ПЛК" }];
        profile.AllowBroadcastTraffic = true;
        profile.AllowMulticastTraffic = false;
        store.Update(profile);

        var reread = NewStore().FindByGatewayId("GW_SITE1");
        Assert.NotNull(reread);
        Assert.True(reread.IsFavorite);
        Assert.Equal("Котельная №2", reread.LocalName);
        Assert.Equal(["192.168.1.0/24", "10.10.0.5/32"], reread.Routes.Select(route => route.Destination));
        Assert.Equal("ПЛК", reread.Routes[1].Note);
        Assert.True(reread.AllowBroadcastTraffic);
        Assert.False(reread.AllowMulticastTraffic);
        Assert.Equal("192.168.1.0/24", reread.LastPublishedSubnet);
    }

    [Fact]
    public void UpsertOfAKnownSite_KeepsUserChoicesAndMarksConnected()
    {
        var store = NewStore();
        var site = AppTestData.Item(AppTestData.Site());
        var profile = store.UpsertFromSite(site);
        profile.IsFavorite = true;
        profile.LocalName = "Своё имя";
        store.Update(profile);

        var again = store.UpsertFromSite(AppTestData.Item(AppTestData.Site(routes: ["10.1.0.0/16"])), markConnected: true);

        Assert.True(again.IsFavorite);
        Assert.Equal("Своё имя", again.LocalName);
        Assert.NotNull(again.LastConnectedAtUtc);
        Assert.Equal("10.1.0.0/16", again.LastPublishedSubnet);
        Assert.Single(NewStore().Load());
    }

    [Fact]
    public void ReturnedProfiles_AreCopies_AndFavouritesAreSavedFirst()
    {
        var store = NewStore();
        store.UpsertFromSite(AppTestData.Item(AppTestData.Site("gw_a")));
        var second = store.UpsertFromSite(AppTestData.Item(AppTestData.Site("gw_b")));
        second.IsFavorite = true;
        Assert.False(store.FindByGatewayId("gw_b")!.IsFavorite);

        store.Update(second);

        Assert.Equal(["gw_b", "gw_a"], NewStore().Load().Select(profile => profile.GatewayId));
    }

    [Fact]
    public void DamagedFile_IsReadAsEmptyList_AndKeptAsideFromTheNextSave()
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, "master-connections.json"), "{ not json");

        Assert.Empty(NewStore().Load());
        Assert.Null(NewStore().FindByGatewayId(""));

        NewStore().UpsertFromSite(AppTestData.Item(AppTestData.Site()));
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(_root, "master-connections.json.damaged")));
    }
}
