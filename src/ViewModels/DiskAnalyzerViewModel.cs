/*
 * Lists the largest entries of one folder for a disk-usage view. ScanAsync takes the trimmed
 * ScanPath and sizes its subfolders and files on a worker thread through GetTopEntries. It then
 * fills Entries on the UI thread, giving each row a bar width relative to the biggest item.
 * DrillAsync and GoUpAsync change ScanPath and rescan, and IsScanning blocks both while a scan
 * runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels
{
    /// <summary>
    /// Row model filled once before being added to Entries; its setters raise no change
    /// notifications, so later edits would not reach the view.
    /// </summary>
    public class DiskEntryVM : ViewModelBase
    {
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public long Size { get; set; }
        public string SizeText { get; set; } = "";
        public bool IsFolder { get; set; } = true;
        public bool IsFile => !IsFolder;
        public double BarWidth { get; set; }
    }

    public class DiskAnalyzerViewModel : ViewModelBase
    {
        public ObservableCollection<DiskEntryVM> Entries { get; } = new();

        private string _scanPath = "C:\\";
        public string ScanPath
        {
            get => _scanPath;
            // CanGoUp depends on the path, so it is re-announced whenever the path really changes.
            set { if (Set(ref _scanPath, value)) OnPropertyChanged(nameof(CanGoUp)); }
        }

        /// <summary>Vrai sauf quand le chemin saisi est vide ou est déjà une racine de lecteur.</summary>
        public bool CanGoUp
        {
            // Directory.GetParent returns null for a drive root and throws for malformed paths;
            // both mean going up is not possible.
            get
            {
                try
                {
                    var p = _scanPath?.Trim();
                    return !string.IsNullOrEmpty(p) && Directory.GetParent(p) != null;
                }
                catch { return false; }
            }
        }

        private bool _isScanning;
        public bool IsScanning
        {
            get => _isScanning;
            // CanScan is raised on every assignment, even when the value did not change.
            set { Set(ref _isScanning, value); OnPropertyChanged(nameof(CanScan)); }
        }

        private string _statusText = "Entrez un chemin et cliquez sur Analyser";
        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

        public bool CanScan => !IsScanning;

        public async Task ScanAsync()
        {
            IsScanning = true;
            Entries.Clear();
            StatusText = "Analyse de " + ScanPath + "...";

            // Trimmed copy captured before the background work, so editing the box during a scan
            // does not change what is scanned or reported.
            var targetPath = ScanPath.Trim();

            var entries = await Task.Run(() => GetTopEntries(targetPath));

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Entries arrive sorted largest first, so the first one is the maximum; with no
                // entries the loop never runs and the fallback of 1 goes unused.
                long maxSize = entries.FirstOrDefault()?.Size ?? 1;
                foreach (var entry in entries)
                {
                    // Scales bars to a 300-unit width, so with a 2 GB maximum a 500 MB entry gets
                    // 75. When the largest item is 0 bytes, every bar is 0.
                    entry.BarWidth = maxSize > 0 ? (double)entry.Size / maxSize * 300 : 0;
                    Entries.Add(entry);
                }

                StatusText = Entries.Count == 0
                    ? "Rien à afficher dans " + targetPath + " — dossier vide ou accès refusé."
                    : $"{Entries.Count} éléments dans {targetPath}. Double-cliquez un dossier pour l'ouvrir.";
                OnPropertyChanged(nameof(CanGoUp));
            });

            // Reset only after the list is filled, so a new scan cannot start while results are
            // still being added.
            IsScanning = false;
        }

        /// <summary>Explore le dossier sélectionné (drill-down) si c'est un dossier lisible ; no-op sinon.</summary>
        public async Task DrillAsync(DiskEntryVM entry)
        {
            // Ignores clicks during a scan, on files, and on folders that no longer exist.
            if (IsScanning || !entry.IsFolder || !Directory.Exists(entry.FullPath)) return;
            ScanPath = entry.FullPath;
            await ScanAsync();
        }

        /// <summary>Remonte au dossier parent ; no-op à la racine d'un lecteur ou pendant un scan.</summary>
        public async Task GoUpAsync()
        {
            if (IsScanning) return;
            try
            {
                // Any exception from an invalid path is swallowed below and leaves the current
                // view unchanged.
                var parent = Directory.GetParent(ScanPath.Trim());
                if (parent == null) return;
                ScanPath = parent.FullName;
                await ScanAsync();
            }
            catch { /* chemin invalide → on reste */ }
        }

        /// <summary>
        /// Runs on a worker thread and touches no bound state; it only builds and returns a new
        /// list.
        /// </summary>
        private List<DiskEntryVM> GetTopEntries(string path)
        {
            var results = new List<DiskEntryVM>();

            if (!Directory.Exists(path))
                return results;

            try
            {
                // Folders come first, each sized through FileHelper; one that fails is skipped and
                // the others still appear.
                foreach (var dir in Directory.EnumerateDirectories(path))
                {
                    try
                    {
                        long size = FileHelper.GetDirectorySize(dir);
                        results.Add(new DiskEntryVM
                        {
                            Name = Path.GetFileName(dir),
                            FullPath = dir,
                            Size = size,
                            SizeText = FileHelper.FormatSize(size),
                            IsFolder = true
                        });
                    }
                    catch { }
                }

                // Files use their byte length, and a file that cannot be read is skipped. If
                // enumeration itself fails, whatever was collected so far is kept.
                foreach (var file in Directory.EnumerateFiles(path))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        results.Add(new DiskEntryVM
                        {
                            Name = fi.Name,
                            FullPath = file,
                            Size = fi.Length,
                            SizeText = FileHelper.FormatSize(fi.Length),
                            IsFolder = false
                        });
                    }
                    catch { }
                }
            }
            catch { }

            // Only the 50 largest entries are returned, biggest first; a missing path gives an
            // empty list.
            return results.OrderByDescending(e => e.Size).Take(50).ToList();
        }
    }
}
