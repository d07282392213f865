/*
 * Opens the object details window bound to the main view model.
 */
namespace PelroTro.MasterApp.ViewModels;

public interface IObjectDetailsWindowService
{
    void Show(MasterMainViewModel viewModel);
}
