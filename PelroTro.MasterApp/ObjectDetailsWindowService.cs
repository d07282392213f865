/*
 * Opens a details dialog bound to the given view model as a modal child of the application's main
 * window. The owner is dimmed while the dialog is open and restored afterwards.
 */
using System.Windows;
using PelroTro.MasterApp.ViewModels;

namespace PelroTro.MasterApp;

public sealed class ObjectDetailsWindowService : IObjectDetailsWindowService
{
    public void Show(MasterMainViewModel viewModel)
    {
        var owner = Application.Current.MainWindow;
        var previousOpacity = owner?.Opacity ?? 1.0;

        try
        {
            if (owner is not null)
            {
                owner.Opacity = 0.72;
            }

            var window = new SiteDetailsWindow
            {
                DataContext = viewModel,
                Owner = owner
            };
            window.ShowDialog();
        }
        finally
        {
            // This runs even if creating or showing the dialog throws, so the owner is not left
            // dimmed; it also gets focus back.
            if (owner is not null)
            {
                owner.Opacity = previousOpacity;
                owner.Activate();
            }
        }
    }
}
