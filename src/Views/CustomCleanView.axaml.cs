/*
 * Code-behind that forwards this view's button clicks to a CustomCleanViewModel, which it caches
 * each time the DataContext becomes one. Tab clicks pass the button's Tag to the view model as the
 * active tab and move the "Active" style class to that button. The scan and clean buttons await
 * the view model's async methods. Every handler does nothing until a view model is attached.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views
{
    public partial class CustomCleanView : UserControl
    {
        private CustomCleanViewModel? _vm;
        private Button? _activeTab;

        public CustomCleanView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                if (DataContext is CustomCleanViewModel vm)
                {
                    _vm = vm;
                    // Tracks TabWin as the current tab so the next tab click removes "Active" from
                    // it.
                    _activeTab = this.FindControl<Button>("TabWin");
                }
            };
        }

        private void Tab_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || _vm is null) return;
            // A button without a Tag selects "windows".
            var tag = btn.Tag?.ToString() ?? "windows";
            _vm.ActiveTab = tag;
            SetActiveTab(btn);
        }

        private void SetActiveTab(Button btn)
        {
            // Clearing the previous button first leaves "Active" on one tab button at a time.
            if (_activeTab is not null)
                _activeTab.Classes.Remove("Active");
            btn.Classes.Add("Active");
            _activeTab = btn;
        }

        private async void Scan_Click(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            await _vm.ScanAsync();
        }

        private async void Clean_Click(object? sender, RoutedEventArgs e)
        {
            if (_vm is null) return;
            await _vm.CleanAsync();
        }
    }
}
