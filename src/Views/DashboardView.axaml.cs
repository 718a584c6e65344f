/*
 * Code-behind for a dashboard view that forwards navigation button clicks to its view model's Go
 * method.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private void Nav_Click(object? sender, RoutedEventArgs e)
    {
        // Silently ignores the click unless the sender is a Button with a string Tag and the
        // DataContext is a DashboardViewModel.
        if (sender is Button b && b.Tag is string tag && DataContext is DashboardViewModel vm)
            vm.Go(tag);
    }
}
