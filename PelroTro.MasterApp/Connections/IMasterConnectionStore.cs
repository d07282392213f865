/*
 * Persists connection profiles keyed by gateway id, builds or refreshes them from a site view
 * model, and can stamp open and connect times.
 */
using PelroTro.MasterApp.ViewModels;

namespace PelroTro.MasterApp.Connections;

public interface IMasterConnectionStore
{
    IReadOnlyList<MasterConnectionProfile> Load();

    MasterConnectionProfile? FindByGatewayId(string gatewayId);

    MasterConnectionProfile UpsertFromSite(SiteItemViewModel site, bool markOpened = false, bool markConnected = false);

    void Update(MasterConnectionProfile profile);
}
