/*
 * Code-behind that routes the updater view's button clicks to the UpdaterViewModel in its
 * DataContext, and does nothing when the DataContext is null or another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class UpdaterView : UserControl
{
    public UpdaterView()
    {
        InitializeComponent();
    }

    private UpdaterViewModel? Vm => DataContext as UpdaterViewModel;

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm != null) await Vm.RefreshAsync();
    }

    private void UpdateAll_Click(object? sender, RoutedEventArgs e) => Vm?.UpdateAll();

    private void UpdateOne_Click(object? sender, RoutedEventArgs e)
    {
        // The item to update comes from the clicked button's Tag, so clicks from any other sender
        // or tag are ignored.
        if (sender is Button b && b.Tag is UpdateItemVM item) Vm?.UpdateOne(item);
    }
}
