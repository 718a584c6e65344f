/*
 * Code-behind for a disk-image panel. Its button handlers open the platform save or open picker,
 * copy the chosen local path into the view model's destination or restore-source property, and
 * pass create, restore and cancel clicks on to view-model methods. Each handler first gets the
 * view model from DataContext and does nothing when it is absent.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using LCleanerGUI.ViewModels;
using LCleanerGUI.Core;

namespace LCleanerGUI.Views;

public partial class DiskImageView : UserControl
{
    public DiskImageView()
    {
        InitializeComponent();
    }

    private DiskImageViewModel? Vm => DataContext as DiskImageViewModel;

    private async void ChooseDest_Click(object? s, RoutedEventArgs e)
    {
        var vm = Vm; if (vm is null) return;
        var top = TopLevel.GetTopLevel(this); if (top is null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Enregistrer l'image disque",
            SuggestedFileName = vm.SuggestedName,
        });
        // A cancelled dialog, or a file with no local filesystem path, gives null here, so
        // ImageDest keeps its earlier value.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) vm.ImageDest = path;
    }

    private async void ChooseRestore_Click(object? s, RoutedEventArgs e)
    {
        var vm = Vm; if (vm is null) return;
        var top = TopLevel.GetTopLevel(this); if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choisir l'image à restaurer",
            AllowMultiple = false,
        });
        // If the picker is cancelled and nothing is returned, FirstOrDefault gives null and
        // RestoreSrc stays unchanged.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) vm.RestoreSrc = path;
    }

    private async void CreateImage_Click(object? s, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.CreateImageAsync();
    }
    private async void Restore_Click(object? s, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.RestoreImageAsync();
    }
    private void Cancel_Click(object? s, RoutedEventArgs e) => Vm?.Cancel();
    private void Relaunch_Click(object? s, RoutedEventArgs e) => Admin.Relaunch();
}
