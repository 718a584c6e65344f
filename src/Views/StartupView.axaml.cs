/*
 * Forwards this view's button clicks to the StartupViewModel in its DataContext, either to load
 * entries or to remove the entry held in the clicked button's Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views
{
    public partial class StartupView : UserControl
    {
        public StartupView()
        {
            InitializeComponent();
        }

        private async void Load_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is StartupViewModel vm)
                await vm.LoadAsync();
        }

        private async void Remove_Click(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless the sender is a Button tagged with a StartupEntryVM and the
            // DataContext is a StartupViewModel.
            if (sender is Button { Tag: StartupEntryVM vmEntry }
                && DataContext is StartupViewModel vm)
                await vm.RemoveEntryAsync(vmEntry);
        }
    }
}
