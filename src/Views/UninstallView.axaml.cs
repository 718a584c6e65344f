/*
 * Code-behind that forwards the load and uninstall button clicks to the UninstallViewModel found
 * in the DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class UninstallView : UserControl
{
    public UninstallView() => InitializeComponent();

    private async void Load_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UninstallViewModel vm)
            await vm.LoadAsync();
    }

    private void Uninstall_Click(object? sender, RoutedEventArgs e)
    {
        // The app row comes from the clicked button's Tag, and the click does nothing unless both
        // the Tag and the DataContext have the expected types.
        if (sender is Button btn && btn.Tag is InstalledAppVM app && DataContext is UninstallViewModel vm)
            vm.Uninstall(app);
    }
}
