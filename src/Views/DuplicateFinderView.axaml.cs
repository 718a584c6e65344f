/*
 * Avalonia control code-behind that forwards the scan and delete button clicks to the
 * DuplicateFinderViewModel set as DataContext, awaiting its async methods.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LCleanerGUI.Views;

public partial class DuplicateFinderView : UserControl
{
    public DuplicateFinderView()
    {
        InitializeComponent();
    }

    private async void Scan_Click(object? sender, RoutedEventArgs e)
    {
        // With a null or different DataContext, the click does nothing.
        if (DataContext is ViewModels.DuplicateFinderViewModel vm)
            await vm.ScanAsync();
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.DuplicateFinderViewModel vm)
            await vm.DeleteSelectedAsync();
    }
}
