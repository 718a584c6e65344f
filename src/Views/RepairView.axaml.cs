/*
 * Code-behind for a repair screen whose four click handlers forward button presses to the matching
 * RepairViewModel methods.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class RepairView : UserControl
{
    public RepairView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Looked up on every click, so a replaced DataContext is used; a missing or differently typed
    /// context gives null, and the click does nothing.
    /// </summary>
    private RepairViewModel? Vm => DataContext as RepairViewModel;

    private void Diagnose_Click(object? sender, RoutedEventArgs e)
    {
        Vm?.Diagnose();
    }

    private void Repair_Click(object? sender, RoutedEventArgs e)
    {
        Vm?.Repair();
    }

    private void Format_Click(object? sender, RoutedEventArgs e)
    {
        Vm?.FormatRecovery();
    }

    private void Rebuild_Click(object? sender, RoutedEventArgs e)
    {
        Vm?.RebuildRaw();
    }
}
