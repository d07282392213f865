/*
 * Choices for which connections the list shows.
 */
namespace PelroTro.MasterApp.ViewModels;

public enum ConnectionListFilter
{
    Online,
    Offline,
    All,
    Favorites
}
