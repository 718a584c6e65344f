/*
 * Code-behind that opens the platform folder picker for the source and destination folders and
 * forwards run and cancel clicks to the bound SyncViewModel. Each handler reads the view model
 * from DataContext when clicked and skips the call if it is absent.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LCleanerGUI.ViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace LCleanerGUI.Views;

/// <summary>Vue "Synchronisation" : rendre un dossier IDENTIQUE à un autre (clé USB,
/// disque externe, NAS…). Code-behind fin.</summary>
public partial class SyncView : UserControl
{
    public SyncView() => InitializeComponent();

    private SyncViewModel? Vm => DataContext as SyncViewModel;

    private async Task<string?> PickFolder(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        // No top level exists until the control is attached to a window, so there is no picker to
        // open.
        if (top is null) return null;
        var folder = (await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title, AllowMultiple = false
        })).FirstOrDefault();
        // Null when the dialog is cancelled or the chosen folder has no local file-system path.
        return folder?.TryGetLocalPath();
    }

    private async void ChooseSource_Click(object? sender, RoutedEventArgs e)
    {
        var p = await PickFolder("Dossier source");
        // A cancelled or non-local pick leaves the current Source unchanged.
        if (Vm is not null && !string.IsNullOrEmpty(p)) Vm.Source = p;
    }

    private async void ChooseDest_Click(object? sender, RoutedEventArgs e)
    {
        var p = await PickFolder("Dossier destination");
        if (Vm is not null && !string.IsNullOrEmpty(p)) Vm.Dest = p;
    }

    private async void Run_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.RunAsync();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Vm?.Cancel();
}
