/*
 * Forwards the Scan and Clean All button clicks to the matching async methods on the
 * HealthCheckViewModel set as this view's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class HealthCheckView : UserControl
{
    public HealthCheckView() => InitializeComponent();

    private async void Scan_Click(object? sender, RoutedEventArgs e)
    {
        // A null DataContext or one of another type makes the click do nothing.
        if (DataContext is HealthCheckViewModel vm)
            await vm.ScanAsync();
    }

    private async void CleanAll_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is HealthCheckViewModel vm)
            await vm.CleanAllAsync();
    }
}
