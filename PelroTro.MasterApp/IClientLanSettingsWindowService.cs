/*
 * Opens the client LAN settings window for one site.
 */
using PelroTro.MasterApp.ViewModels;

namespace PelroTro.MasterApp;

public interface IClientLanSettingsWindowService
{
    void Show(SiteItemViewModel site);
}
