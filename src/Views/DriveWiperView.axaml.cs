/*
 * Button clicks are forwarded to the DriveWiperViewModel bound as DataContext; if the DataContext
 * holds anything else, the click does nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class DriveWiperView : UserControl
{
    public DriveWiperView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void matches the event-handler signature, so the UI thread stays free while the wipe
    /// runs.
    /// </summary>
    private async void Wipe_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DriveWiperViewModel vm)
            await vm.WipeAsync();
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DriveWiperViewModel vm)
            vm.LoadDrives();
    }
}
