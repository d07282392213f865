/*
 * Opens a site's client LAN settings window as a modal dialog, handing it the command client and
 * this device's ID.
 */
using System.Linq;
using System.Windows;
using PelroTro.Core.Identity;
using PelroTro.MasterApp.ViewModels;
using PelroTro.Transport.Commands;

namespace PelroTro.MasterApp;

public sealed class ClientLanSettingsWindowService : IClientLanSettingsWindowService
{
    private readonly ICommandAgentClient _commandClient;
    private readonly IDeviceIdentityProvider _identityProvider;

    public ClientLanSettingsWindowService(
        ICommandAgentClient commandClient,
        IDeviceIdentityProvider identityProvider)
    {
        _commandClient = commandClient;
        _identityProvider = identityProvider;
    }

    public void Show(SiteItemViewModel site)
    {
        var window = new ClientLanSettingsWindow(
            _commandClient,
            site,
            _identityProvider.GetIdentity().DeviceId)
        {
            Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()
        };

        window.ShowDialog();
    }
}
