/*
 * Code-behind that passes this view's button clicks to the BackupViewModel held in its
 * DataContext. Simple actions call the view model directly. Backup and restore first ask the user
 * for one folder through the window's storage provider, and call the view model only when a local
 * path comes back. Each handler does nothing if the DataContext is another type.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views
{
    /// <summary>Protection des données — points de restauration et sauvegarde des dossiers importants.</summary>
    public partial class BackupView : UserControl
    {
        public BackupView() => InitializeComponent();

        /// <summary>
        /// The "as" cast gives null for any other DataContext type, so each handler checks it
        /// before use.
        /// </summary>
        BackupViewModel? Vm => DataContext as BackupViewModel;

        /// <summary>
        /// The returned task is not awaited, so the click handler returns at once.
        /// </summary>
        private void CreatePoint_Click(object? s, RoutedEventArgs e) => Vm?.CreateRestorePointAsync();
        private void SystemRestore_Click(object? s, RoutedEventArgs e) => Vm?.OpenSystemRestore();
        private void OpenFolder_Click(object? s, RoutedEventArgs e) => Vm?.OpenBackupsFolder();

        // Choix du dossier à sauvegarder
        private async void BackupFolder_Click(object? s, RoutedEventArgs e)
        {
            if (Vm is not { } vm) return;
            // The storage provider comes from the hosting top level. This is null while the
            // control is detached from a window.
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;

            var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choisir le dossier à sauvegarder",
                AllowMultiple = false
            });
            // If the picker is cancelled, the result is empty and FirstOrDefault gives null. A
            // folder with no local file-system path also yields null, so both cases end here.
            var path = folders.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
                await vm.BackupFolderAsync(path);
        }

        // Restauration — l'utilisateur choisit l'emplacement de destination
        private async void Restore_Click(object? s, RoutedEventArgs e)
        {
            // The backup to restore comes from the clicked Button's Tag. Clicks from any other
            // sender or Tag type are ignored.
            if (s is not Button b || b.Tag is not BackupVM backup) return;
            if (Vm is not { } vm) return;
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;

            var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Restaurer la sauvegarde dans…",
                AllowMultiple = false
            });
            var dest = folders.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrEmpty(dest))
                await vm.RestoreBackupAsync(backup, dest);
        }
    }
}
