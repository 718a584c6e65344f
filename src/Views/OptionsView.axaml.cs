/*
 * Code-behind for an options panel that routes button clicks to an OptionsViewModel taken from
 * DataContext. The theme buttons are the exception: they call ThemeManager.Apply directly. Every
 * view-model handler does nothing unless DataContext is an OptionsViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.Services;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views
{
    public partial class OptionsView : UserControl
    {
        public OptionsView()
        {
            // Loads the view's markup, which must run before any control exists.
            InitializeComponent();
        }

        private async void Save_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsViewModel vm) await vm.SaveAsync();
        }

        private void Theme_Click(object? sender, RoutedEventArgs e)
        {
            // The theme name comes from the button's Tag, so a button without a string Tag does
            // nothing.
            if (sender is Button b && b.Tag is string name) ThemeManager.Apply(name);
        }

        private void CustomTheme_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsViewModel vm) vm.ApplyCustomTheme();
        }

        private void Relaunch_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsViewModel vm) vm.RelaunchAsAdmin();
        }

        /// <summary>
        /// Async void fits the event-handler signature; the click returns before the update check
        /// finishes.
        /// </summary>
        private async void CheckUpdate_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsViewModel vm) await vm.CheckUpdatesAsync();
        }

        private async void InstallUpdate_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsViewModel vm) await vm.InstallUpdateAsync();
        }
    }
}
