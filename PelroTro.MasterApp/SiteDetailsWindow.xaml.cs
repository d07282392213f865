/*
 * Code-behind for the details window: dragging the title bar moves the window, and its own close
 * button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelroTro.MasterApp;

/// <summary>
/// Модальное окно подробностей для выбранного объекта управления.
/// </summary>
public partial class SiteDetailsWindow : Window
{
    public SiteDetailsWindow()
    {
        InitializeComponent();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
