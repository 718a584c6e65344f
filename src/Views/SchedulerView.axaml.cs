/*
 * Routes the scheduler's button clicks and toggle changes to the SchedulerViewModel held in
 * DataContext, and does nothing when DataContext is anything else. Row actions find their schedule
 * item through the sender control's Tag. The async handlers await the view model's matching
 * method.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

public partial class SchedulerView : UserControl
{
    public SchedulerView()
    {
        InitializeComponent();
    }

    private SchedulerViewModel? Vm => DataContext as SchedulerViewModel;

    /// <summary>
    /// Row controls carry their item in Tag; this returns null when the sender is not a Control or
    /// Tag holds another type, so the handler skips.
    /// </summary>
    private static ScheduleItemVM? ItemOf(object? sender)
        => (sender as Control)?.Tag as ScheduleItemVM;

    private void New_Click(object? sender, RoutedEventArgs e) => Vm?.NewDraft();
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Vm?.CancelEdit();

    private void Edit_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && ItemOf(sender) is { } item) vm.Edit(item);
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.SaveAsync();
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && ItemOf(sender) is { } item) await vm.DeleteAsync(item);
    }

    private async void RunNow_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && ItemOf(sender) is { } item) await vm.RunNowAsync(item);
    }

    private async void Toggle_Changed(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not ToggleSwitch ts) return;
        if (ts.Tag is not ScheduleItemVM item) return;
        // A null (indeterminate) state counts as off.
        bool on = ts.IsChecked ?? false;
        if (item.Enabled == on) return;   // déjà aligné — évite la boucle
        await vm.ToggleAsync(item, on);
    }
}
