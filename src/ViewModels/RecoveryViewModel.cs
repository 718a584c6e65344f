/*
 * Backs a recovery screen with two independent workflows: restoring items from the Windows Recycle
 * Bin through the Shell.Application COM object, and carving files out of a raw volume or whole
 * disk into a destination folder. Drives are enumerated on a worker thread when the view model is
 * constructed, and the ComboBox selection is restored or moved to a removable/USB entry
 * afterwards. A scan runs FileCarver.Scan on the thread pool, and its progress and found-file
 * callbacks marshal each update to the UI thread. Every recovered file goes into _allRecovered,
 * and Recovered shows only the subset that matches the current filter. The CancellationTokenSource
 * lives only for the duration of one scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;
using LCleanerGUI.Core;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Collections;
using Avalonia.Media.Imaging;

namespace LCleanerGUI.ViewModels
{
    public class RecoveryViewModel : ViewModelBase
    {
        // ---------------- Corbeille ----------------
        private bool _trashLoading;
        public bool TrashLoading { get => _trashLoading; set => Set(ref _trashLoading, value); }

        private bool _hasTrash;
        public bool HasTrash { get => _hasTrash; set => Set(ref _hasTrash, value); }

        private string _trashStatus = "Analyse la corbeille pour voir les fichiers récupérables.";
        public string TrashStatus { get => _trashStatus; set => Set(ref _trashStatus, value); }

        // ---------------- Photos récupérées ----------------

        private int _filterIndex;
        public int FilterIndex
        {
            get => _filterIndex;
            // Rebuilds the visible list only when the index actually changed, so re-selecting the
            // same filter does no work.
            set { if (Set(ref _filterIndex, value)) ApplyFilter(); }
        }

        /// <summary>
        /// Matching is exact and case-sensitive on the bare extension. For example, "pdf" gives
        /// "Documents", but "PDF" or "jpeg" give "Autres". "Autres" is not in Filters, so such
        /// files appear only under "Tout".
        /// </summary>
        private static string CategoryOf(string ext) => ext switch
        {
            "jpg" or "png" or "gif" or "bmp" or "tif" => "Images",
            "pdf" => "Documents",
            "zip" or "rar" or "7z" => "Archives",
            "mp3" or "mp4" or "wav" => "Audio / Vidéo",
            _ => "Autres"
        };

        private void ApplyFilter()
        {
            // _filterIndex must stay within Filters (0 to 4), otherwise this indexing throws.
            var cat = Filters[_filterIndex];
            Recovered.Clear();
            foreach (var f in _allRecovered)
            {
                if (cat == "Tout" || f.Category == cat) Recovered.Add(f);
            }
        }

        // ---------------- Lecteur ----------------
        private int _driveIndex;
        public int DriveIndex { get => _driveIndex; set => Set(ref _driveIndex, value); }

        private bool _quickScan = true;
        public bool QuickScan { get => _quickScan; set => Set(ref _quickScan, value); }
        private string _destFolder = "";
        public string DestFolder
        {
            get => _destFolder;
            // DestText is derived from the folder, so its binding is notified together with it.
            set { if (Set(ref _destFolder, value)) OnPropertyChanged(nameof(DestText)); }
        }
        public string DestText => string.IsNullOrEmpty(_destFolder) ? "Aucun dossier choisi" : _destFolder;

        private bool _scanning;
        public bool Scanning
        {
            get => _scanning;
            // NotScanning is the inverse used for enabling controls, so it must be raised whenever
            // Scanning flips.
            set { if (Set(ref _scanning, value)) OnPropertyChanged(nameof(NotScanning)); }
        }
        public bool NotScanning => !_scanning;
        private double _progress;
        public double Progress { get => _progress; set => Set(ref _progress, value); }

        private int _foundCount;
        public int FoundCount
        {
            get => _foundCount;
            set { if (Set(ref _foundCount, value)) OnPropertyChanged(nameof(FoundText)); }
        }
        public string FoundText => $"{_foundCount} fichier(s) récupéré(s)";

        /// <summary>
        /// Non-null only while StartScanAsync runs; StopScan cancels it, and the scan's finally
        /// block disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public string ScanStatus
        {
            get => _scanStatus;
            // HasScanStatus depends on the text being non-empty, so it is re-raised on every
            // change.
            set { if (Set(ref _scanStatus, value)) OnPropertyChanged(nameof(HasScanStatus)); }
        }
        public bool HasScanStatus => !string.IsNullOrEmpty(_scanStatus);

        public bool IsAdmin { get; }
        public bool NotAdmin => !IsAdmin;

        public ObservableCollection<TrashItemVM> Trash { get; } = new();
        public ObservableCollection<DriveOpt> Drives { get; } = new();
        public ObservableCollection<RecoveredFileVM> Recovered { get; } = new();
        private readonly List<RecoveredFileVM> _allRecovered = new();
        public string[] Filters { get; } = { "Tout", "Images", "Documents", "Archives", "Audio / Vidéo" };

        private string _scanStatus = "";

        public RecoveryViewModel()
        {
            // IsAdmin is get-only and set once here; NotAdmin is computed from it, so its
            // notification is raised explicitly.
            IsAdmin = CheckAdmin();
            OnPropertyChanged(nameof(NotAdmin));
            // Fire-and-forget: the constructor does not wait for the drive list, and any exception
            // from the load is not observed here.
            _ = LoadDrivesAsync();
        }

        private static bool CheckAdmin()
        {
            if (!FileHelper.IsWindows) return false;
            // Any failure to query the token is treated as "not administrator" rather than
            // surfaced.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        // ================= Lecteurs =================
        public async Task LoadDrivesAsync()
        {
            // Enumeration touches disks and can block, so it runs on the thread pool; the
            // collection edits below happen after the await, on the caller's context.
            var list = await Task.Run(BuildDriveList);
            // A ComboBox drops an index it receives while its list is empty, so the selection is
            // withdrawn during the reload and given back once the list is filled.
            var keep = DriveIndex;
            DriveIndex = -1;
            Drives.Clear();
            foreach (var d in list) Drives.Add(d);
            // The restored index may point past the new list if drives disappeared; StartScanAsync
            // bounds-checks DriveIndex before using it.
            DriveIndex = keep;
            // sélectionne le premier disque amovible ou USB
            var pick = Drives.FirstOrDefault(x => x.Display.Contains("Amovible") || x.Display.Contains("USB"));
            if (pick != null) DriveIndex = Drives.IndexOf(pick);
        }

        /// <summary>
        /// Produces logical volumes first, then whole physical disks, so indexes of volume entries
        /// precede disk entries.
        /// </summary>
        private static List<DriveOpt> BuildDriveList()
        {
            var list = new List<DriveOpt>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Unready drives and drives other than fixed or removable are skipped; any
                    // exception from one drive only drops that drive.
                    if (!d.IsReady) continue;
                    if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                    var kind = d.DriveType == DriveType.Removable ? "Amovible" : "Disque local";
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : " « " + d.VolumeLabel + " »";
                    // For a drive named "E:\", Letter becomes "E:". TrimEnd('\\', ':') yields "E",
                    // so DevicePath becomes "\\.\E:", the raw-volume path the carver reads.
                    list.Add(new DriveOpt
                    {
                        Letter = d.Name.TrimEnd('\\'),
                        DevicePath = @"\\.\" + d.Name.TrimEnd('\\', ':') + ":",
                        Size = d.TotalSize,
                        Display = $"{d.Name.TrimEnd('\\')}{label} — {kind} ({FileHelper.FormatSize(d.TotalSize)})"
                    });
                }
                catch { }
            }
            // Disques physiques entiers, même RAW
            foreach (var p in WinDisks.List())
            {
                var kind = p.IsUsb ? "USB" : p.Bus;
                var raw = p.IsRaw ? ", RAW/non initialisé" : "";
                // Whole-disk entries set no Letter, so only their DevicePath and Size drive a
                // scan.
                list.Add(new DriveOpt
                {
                    DevicePath = p.DevicePath, Size = p.Size,
                    Display = $"💽 Disque {p.Number} entier — {p.Name} ({FileHelper.FormatSize(p.Size)}, {kind}{raw})"
                });
            }
            return list;
        }

        // ================= Corbeille =================
        public async Task LoadTrashAsync()
        {
            if (!FileHelper.IsWindows) { TrashStatus = "La lecture de la corbeille nécessite Windows."; return; }
            TrashLoading = true;
            TrashStatus = "Analyse de la corbeille…";
            // The COM enumeration runs off the UI thread; the results are copied into Trash back
            // on the UI thread.
            var items = await Task.Run(ReadRecycleBin);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Trash.Clear();
                foreach (var i in items) Trash.Add(i);
                HasTrash = Trash.Count > 0;
                TrashStatus = Trash.Count > 0
                    ? $"{Trash.Count} élément(s) dans la corbeille — coche ceux à restaurer."
                    : "La corbeille est vide.";
            });
            // Also cleared by RestoreSelectedAsync, which calls this method and then sets it again
            // itself.
            TrashLoading = false;
        }

        private List<TrashItemVM> ReadRecycleBin()
        {
            var list = new List<TrashItemVM>();
            if (!FileHelper.IsWindows) return list;
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return list;
                // The shell object is late-bound through dynamic, so member errors surface as
                // runtime exceptions, which the surrounding catch blocks absorb.
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic folder = shell.NameSpace(10); // ShellSpecialFolderConstants.ssfBITBUCKET
                if (folder == null) return list;
                dynamic items = folder.Items();
                foreach (dynamic item in (IEnumerable)items)
                {
                    try
                    {
                        long sz = 0;
                        // A size that cannot be converted stays 0, which leaves SizeText empty
                        // instead of showing "0".
                        try { sz = Convert.ToInt64(item.Size); } catch { }
                        list.Add(new TrashItemVM
                        {
                            Name = (string)item.Name,
                            OriginalLocation = SafeDetail(folder, item, 1),
                            DateText = SafeDetail(folder, item, 2),
                            SizeText = sz > 0 ? FileHelper.FormatSize(sz) : "",
                            ComItem = item
                        });
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Column reads that fail return an empty string, so one bad column does not drop the whole
        /// item.
        /// </summary>
        private static string SafeDetail(dynamic folder, dynamic item, int col)
        {
            try { return (string)folder.GetDetailsOf(item, col); }
            catch { return ""; }
        }

        public async Task RestoreSelectedAsync()
        {
            // The selection is snapshotted before the background work starts, so later checkbox
            // changes do not affect this restore.
            var sel = Trash.Where(x => x.Selected).ToList();
            if (sel.Count == 0) { TrashStatus = "Coche au moins un fichier à restaurer."; return; }
            TrashLoading = true;
            var restored = await Task.Run(() =>
            {
                int done = 0;
                foreach (var it in sel)
                {
                    try
                    {
                        dynamic item = it.ComItem!;
                        var verbs = item.Verbs();
                        foreach (dynamic v in (IEnumerable)verbs)
                        {
                            // The "&" accelerator marker is stripped first. For example,
                            // "&Restaurer" becomes "Restaurer", which contains "estaur"; "Restore"
                            // contains "estore"; both comparisons ignore case.
                            string verb = ((string)v.Name).Replace("&", "");
                            if (verb.Contains("estaur", StringComparison.OrdinalIgnoreCase) ||
                                verb.Contains("estore", StringComparison.OrdinalIgnoreCase))
                            {
                                v.DoIt();
                                // Counts an item only when a matching verb ran without throwing.
                                // Items with no matching verb, or whose verb threw, are not
                                // counted.
                                done++;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                return done;
            });
            // The bin is reloaded so restored items disappear, then its status text is overwritten
            // with the restore count.
            await LoadTrashAsync();
            TrashStatus = $"✓ {restored} fichier(s) restauré(s) à leur emplacement d'origine.";
            TrashLoading = false;
        }

        // ================= Photos récupérées =================
        public async Task StartScanAsync()
        {
            // Guards against starting a second scan, which would replace _cts while the first scan
            // is still running.
            if (Scanning) return;
            if (DriveIndex < 0 || DriveIndex >= Drives.Count) { ScanStatus = "Choisis un lecteur à analyser."; return; }
            if (string.IsNullOrEmpty(DestFolder)) { ScanStatus = "Choisis d'abord un dossier de destination."; return; }

            var drive = Drives[DriveIndex];
            // Both lists are cleared, so results from a previous scan never mix with this one.
            Recovered.Clear();
            _allRecovered.Clear();
            FoundCount = 0;
            Progress = 0;
            Scanning = true;
            ScanStatus = "Analyse de " + drive.Letter + " en cours… (les fichiers apparaissent au fur et à mesure)";
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                // 8L << 30 is 8 × 1,073,741,824 = 8,589,934,592 bytes; 0 is passed when QuickScan
                // is off.
                var scanLimit = QuickScan ? 8L << 30 : 0L;   // 8 Go
                await Task.Run(() =>
                {
                    // Drive values and DestFolder are read once, so UI changes during the scan do
                    // not affect it.
                    var dev = drive.DevicePath;
                    var dest = DestFolder;
                    var total = drive.Size;
                    Action<long, long, int> onProgress = (scanned, tot, found) =>
                    {
                        // For example, 2 GiB scanned of 8 GiB gives 25. A zero total yields 0
                        // instead of dividing by zero.
                        double pct = tot > 0 ? scanned * 100.0 / tot : 0;
                        Dispatcher.UIThread.Post(() => { Progress = pct; FoundCount = found; });
                    };
                    Action<FileCarver.Found> onFound = f =>
                    {
                        var vm = new RecoveredFileVM
                        {
                            Name = Path.GetFileName(f.Path),
                            TypeText = f.Ext.ToUpperInvariant(),
                            SizeText = FileHelper.FormatSize(f.Size),
                            Path = f.Path,
                            Ext = f.Ext,
                            Category = CategoryOf(f.Ext)
                        };
                        // Both lists are touched only on the UI thread. The filter test repeats
                        // ApplyFilter's rule, so items arriving mid-scan respect the current
                        // filter.
                        Dispatcher.UIThread.Post(() =>
                        {
                            _allRecovered.Add(vm);
                            var cat = Filters[_filterIndex];
                            if (cat == "Tout" || vm.Category == cat) Recovered.Add(vm);
                        });
                        // Thumbnails are attempted only for the "Images" category; other files
                        // never get one.
                        if (vm.Category == "Images") LoadThumb(vm);
                    };
                    FileCarver.Scan(dev, dest, total, onProgress, onFound, ct, 1000, scanLimit);
                });
                // Cancellation may end the scan without an exception, so the token is checked here
                // in addition to the OperationCanceledException handler.
                ScanStatus = ct.IsCancellationRequested
                    ? $"Analyse arrêtée — {FoundCount} fichier(s) récupéré(s) dans le dossier choisi."
                    : $"✓ Analyse terminée — {FoundCount} fichier(s) récupéré(s).";
            }
            catch (OperationCanceledException)
            {
                ScanStatus = $"Analyse arrêtée — {FoundCount} fichier(s) récupéré(s).";
            }
            catch (UnauthorizedAccessException)
            {
                // Raw device paths generally need elevation, which is why the message points to
                // restarting as administrator.
                ScanStatus = "Accès refusé : relance LCleaner en administrateur pour lire le lecteur en brut.";
            }
            catch (Exception ex)
            {
                ScanStatus = "Impossible de lire ce lecteur (" + ex.GetType().Name + ").";
            }
            finally
            {
                // Runs on every exit path, so the Scanning guard is always released and the token
                // source never outlives the scan.
                Scanning = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Decodes to 96 pixels wide on the thread pool and posts the bitmap to the UI thread.
        /// Unreadable or truncated images simply keep no thumbnail.
        /// </summary>
        private static void LoadThumb(RecoveredFileVM vm)
        {
            Task.Run(() =>
            {
                try
                {
                    using var fs = File.OpenRead(vm.Path);
                    var bmp = Bitmap.DecodeToWidth(fs, 96, BitmapInterpolationMode.HighQuality);
                    Dispatcher.UIThread.Post(() => vm.Thumb = bmp);
                }
                catch { }
            });
        }
        /// <summary>
        /// Does nothing when no scan is running, because _cts is null then.
        /// </summary>
        public void StopScan() => _cts?.Cancel();
        public void OpenDest()
        {
            try
            {
                if (string.IsNullOrEmpty(DestFolder)) return;
                // The folder is created first so Explorer opens it even if no file has been
                // written yet. The path is quoted so spaces survive as one argument.
                Directory.CreateDirectory(DestFolder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + DestFolder + "\"") { UseShellExecute = true });
            }
            catch { }
        }
    }
}
