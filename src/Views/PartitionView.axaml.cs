/*
 * Code-behind that forwards the partition view's button clicks to the PartitionViewModel bound as
 * DataContext. Per-volume buttons carry their VolumeVM in Tag, and each handler does nothing if
 * either one has the wrong type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class PartitionView : UserControl
{
    public PartitionView() { InitializeComponent(); }

    /// <summary>
    /// Evaluated on each access, so handlers follow DataContext changes and get null when no
    /// PartitionViewModel is bound.
    /// </summary>
    private PartitionViewModel? Vm => DataContext as PartitionViewModel;

    private void OpenDiskMgmt_Click(object? sender, RoutedEventArgs e) => Vm?.OpenDiskManagement();
    /// <summary>
    /// async void because event handlers cannot return Task; nothing here catches an exception from
    /// RefreshAsync.
    /// </summary>
    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm != null) await Vm.RefreshAsync();
    }
    private void Analyze_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is VolumeVM v) Vm?.Analyze(v);
    }
    private void Optimize_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is VolumeVM v) Vm?.Optimize(v);
    }
    private void Explore_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is VolumeVM v) Vm?.Explore(v);
    }
}
