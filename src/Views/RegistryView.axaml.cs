/*
 * Button handlers forward clicks to the RegistryViewModel in DataContext and await its scan or fix
 * operations.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;
namespace LCleanerGUI.Views;
public partial class RegistryView : UserControl
{
    public RegistryView() { InitializeComponent(); }
    /// <summary>
    /// When DataContext is not a RegistryViewModel, the click does nothing.
    /// </summary>
    private async void Scan_Click(object? sender, RoutedEventArgs e)
    { if (DataContext is RegistryViewModel vm) await vm.ScanAsync(); }
    private async void Fix_Click(object? sender, RoutedEventArgs e)
    { if (DataContext is RegistryViewModel vm) await vm.FixSelectedAsync(); }
}
