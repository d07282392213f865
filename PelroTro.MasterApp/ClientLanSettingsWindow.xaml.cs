using System.Windows;
using PelroTro.MasterApp.ViewModels;
using PelroTro.Transport.Commands;

namespace PelroTro.MasterApp;

/// <summary>Remote LAN adapter settings of one Client, loaded when the window opens.</summary>
public partial class ClientLanSettingsWindow : Window
{
    private readonly ClientLanSettingsViewModel _viewModel;
    private readonly SiteItemViewModel _site;

    public ClientLanSettingsWindow(ICommandAgentClient commandClient, SiteItemViewModel site, string ownerMasterDeviceId)
    {
        InitializeComponent();
        _site = site;
        _viewModel = new ClientLanSettingsViewModel(commandClient, ownerMasterDeviceId);
        // The window is opened only over an active connection to this Client (MasterMainViewModel.OpenClientLanSettings checks ClientLanAccessPolicy).
        _viewModel.SetAccessState(true);
        DataContext = _viewModel;
        // Loading starts once the window is shown, when the access state set above is already
        // true.
        Loaded += async (_, _) => await _viewModel.LoadAsync(_site);
        // Access is revoked when the window closes, so the view model stops acting as connected
        // once the window is gone.
        Closed += (_, _) => _viewModel.SetAccessState(false);
    }
}
