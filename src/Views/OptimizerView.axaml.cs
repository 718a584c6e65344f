/*
 * Routes button clicks in the optimizer view to asynchronous operations on the view model, which
 * is looked up from the DataContext on each click; when the DataContext is not that view model,
 * the handler awaits an already completed task and does nothing.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class OptimizerView : UserControl
{
    public OptimizerView()
    {
        InitializeComponent();
    }

    private OptimizerViewModel? Vm => DataContext as OptimizerViewModel;

    private async void Boost_Click(object? sender, RoutedEventArgs e)
        => await (Vm?.BoostRamAsync() ?? Task.CompletedTask);

    private async void HighPerf_Click(object? sender, RoutedEventArgs e)
        => await (Vm?.HighPerfAsync() ?? Task.CompletedTask);

    private async void GameMode_Click(object? sender, RoutedEventArgs e)
        => await (Vm?.GameModeAsync() ?? Task.CompletedTask);

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
        => await (Vm?.RefreshAsync() ?? Task.CompletedTask);

    private async void End_Click(object? sender, RoutedEventArgs e)
    {
        // The process to end comes from the clicked button's Tag, so clicks from any other sender
        // or tag type are ignored.
        if (sender is Button b && b.Tag is ProcItemVM p) await (Vm?.EndProcessAsync(p) ?? Task.CompletedTask);
    }
}
