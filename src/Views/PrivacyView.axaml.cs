/*
 * Code-behind that passes the view's Scan and Clean click handlers to the async scan and clean
 * methods of its PrivacyViewModel data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class PrivacyView : UserControl
{
    public PrivacyView()
    {
        InitializeComponent();
    }

    private async void Scan_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens unless DataContext is a PrivacyViewModel, and the handlers never check
        // whether a previous call is still running.
        if (DataContext is PrivacyViewModel vm) await vm.ScanAsync();
    }

    private async void Clean_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PrivacyViewModel vm) await vm.CleanAsync();
    }
}
