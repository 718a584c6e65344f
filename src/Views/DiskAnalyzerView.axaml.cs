/*
 * Code-behind that passes the scan, go-up and row double-tap events to the view model held in
 * DataContext, and ignores them when DataContext is not a DiskAnalyzerViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class DiskAnalyzerView : UserControl
{
    public DiskAnalyzerView()
    {
        InitializeComponent();
    }

    private DiskAnalyzerViewModel? Vm => DataContext as DiskAnalyzerViewModel;

    private async void Scan_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.ScanAsync();
    }

    private async void GoUp_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.GoUpAsync();
    }

    private async void Row_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Vm is null) return;
        // The tapped row's own DataContext supplies the entry to drill into, so taps on rows not
        // bound to a DiskEntryVM are ignored.
        if ((sender as Control)?.DataContext is not DiskEntryVM entry) return;
        await Vm.DrillAsync(entry);
    }
}
