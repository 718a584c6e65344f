/*
 * Code-behind that hands the recovery view's button clicks to the RecoveryViewModel held in
 * DataContext, and does nothing while that context is null or another type; only choosing the
 * destination folder does UI work here.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

/// <summary>Vue « Récupérer » : corbeille + récupération multi-support.</summary>
public partial class RecoveryView : UserControl
{
    public RecoveryView() => InitializeComponent();

    /// <summary>
    /// Evaluated on each click, so a DataContext set after construction is picked up.
    /// </summary>
    private RecoveryViewModel? Vm => DataContext as RecoveryViewModel;

    private async void ScanTrash_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.LoadTrashAsync();
    }

    private async void RestoreTrash_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.RestoreSelectedAsync();
    }

    private async void ChooseDest_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // A control not yet attached to a window has no TopLevel, so the picker cannot open.
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Dossier où récupérer les fichiers",
            AllowMultiple = false,
        });
        // Cancelling gives an empty list and a non-local folder gives a null path; either way
        // DestFolder keeps its previous value.
        var path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) Vm.DestFolder = path;
    }

    private async void StartScan_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null) await Vm.StartScanAsync();
    }

    private void StopScan_Click(object? sender, RoutedEventArgs e) => Vm?.StopScan();

    private void OpenDest_Click(object? sender, RoutedEventArgs e) => Vm?.OpenDest();

    /// <summary>
    /// Relaunching goes through Admin directly and does not need the view model.
    /// </summary>
    private void Relaunch_Click(object? sender, RoutedEventArgs e) => Admin.Relaunch();
}
