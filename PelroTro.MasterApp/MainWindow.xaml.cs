using System.Windows;
using PelroTro.MasterApp.ViewModels;

namespace PelroTro.MasterApp;

/// <summary>Main Engineer window: connection list, the selected Client's actions, routes and diagnostics.</summary>
public partial class MainWindow : Window
{
    private readonly MasterMainViewModel _viewModel;
    private readonly IObjectDetailsWindowService _objectDetailsWindowService;
    private readonly IClientLanSettingsWindowService _clientLanSettingsWindowService;

    public MainWindow(
        MasterMainViewModel viewModel,
        IObjectDetailsWindowService objectDetailsWindowService,
        IClientLanSettingsWindowService clientLanSettingsWindowService)
    {
        _viewModel = viewModel;
        _objectDetailsWindowService = objectDetailsWindowService;
        _clientLanSettingsWindowService = clientLanSettingsWindowService;
        InitializeComponent();
        DataContext = viewModel;
        _viewModel.ObjectNavigationRequested += OnObjectNavigationRequested;
        // Unsubscribing on close drops the view model's reference to this window and stops
        // navigation requests reaching a closed window.
        Closed += (_, _) => _viewModel.ObjectNavigationRequested -= OnObjectNavigationRequested;
    }

    /// <summary>Shows <paramref name="dialog"/> modally over this window, dimming it while the dialog is open.</summary>
    public bool? ShowDialogWithBackdrop(Window dialog)
    {
        var previousOpacity = Opacity;
        try
        {
            // Only a visible window owns the dialog. When hidden, the dialog opens unowned and
            // nothing is dimmed.
            if (IsVisible)
            {
                dialog.Owner = this;
                Opacity = 0.72;
            }

            return dialog.ShowDialog();
        }
        finally
        {
            // Opacity is restored and the window re-activated even if ShowDialog throws.
            Opacity = previousOpacity;
            if (IsVisible)
            {
                Activate();
            }
        }
    }

    private void OnObjectNavigationRequested(bool openClientLan)
    {
        if (!openClientLan)
        {
            _objectDetailsWindowService.Show(_viewModel);
            return;
        }

        var site = _viewModel.SelectedSite;
        if (site is null)
        {
            return;
        }

        // Recorded only when a Client is selected, before its settings window opens.
        _viewModel.RecordClientAdapterSetupOpened();
        _clientLanSettingsWindowService.Show(site);
    }
}
