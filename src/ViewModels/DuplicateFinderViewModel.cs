/*
 * Finds files with identical content under a folder and deletes the copies the user ticks.
 * ScanAsync runs FindDuplicates on a worker thread. FindDuplicates buckets files of at least 1024
 * bytes by length, then MD5-hashes only lengths shared by two or more files, so files with a
 * unique size are never read. Groups come back with every file but the first ticked, are added
 * largest-waste first, and each file's PropertyChanged is wired to refresh CanDelete.
 * DeleteSelectedAsync removes the ticked files, counts what succeeded, then clears Groups, so a
 * new scan is needed to see what remains.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

public class DuplicateFinderViewModel : ViewModelBase
{
    private string _scanPath = @"C:\Users";
    private bool _isScanning;
    private string _statusText = "Entrez un répertoire et cliquez sur Scanner";
    private long _wastedTotal;

    public ObservableCollection<DuplicateGroupVM> Groups { get; } = new();
    public string ScanPath { get => _scanPath; set => Set(ref _scanPath, value); }
    /// <summary>
    /// Both CanScan and CanDelete derive from this flag, so the setter refreshes them; deletion
    /// reuses the same flag as its busy state.
    /// </summary>
    public bool IsScanning { get => _isScanning; set { Set(ref _isScanning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanDelete)); } }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public long WastedTotal
    {
        get => _wastedTotal;
        set { Set(ref _wastedTotal, value); OnPropertyChanged(nameof(WastedTotalText)); }
    }
    public string WastedTotalText => FileHelper.FormatSize(_wastedTotal);
    public bool CanScan => !IsScanning;
    /// <summary>
    /// Deleting needs at least one ticked copy. Neither Groups nor the ticks notify on their own, so
    /// every place that changes Groups raises CanDelete by hand, and each tick raises it too.
    /// </summary>
    public bool CanDelete => !IsScanning && Groups.Any(g => g.Files.Any(f => f.Selected));

    /// <summary>
    /// Any earlier groups and their ticks are discarded before the new scan starts.
    /// </summary>
    public async Task ScanAsync()
    {
        IsScanning = true;
        Groups.Clear();
        WastedTotal = 0;
        StatusText = $"Scan de {ScanPath}...";

        // A folder that does not exist yields an empty list and ends in the no-duplicates message.
        var groups = await Task.Run(() => FindDuplicates(ScanPath.Trim()));

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // For example, three 10 MB copies (20 MB wasted) sort ahead of two 15 MB copies (15 MB
            // wasted).
            foreach (var g in groups.OrderByDescending(g => g.WastedSize))
            {
                Groups.Add(g);
                foreach (var f in g.Files) f.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanDelete));
            }
            WastedTotal = groups.Sum(g => g.WastedSize);
            StatusText = Groups.Count > 0
                ? $"{Groups.Count} groupes de doublons — {WastedTotalText} récupérables"
                : "Aucun doublon trouvé";
            // The default ticks were set before the handlers above were attached and raised
            // nothing, so CanDelete is refreshed once here.
            OnPropertyChanged(nameof(CanDelete));
        });

        IsScanning = false;
    }

    private List<DuplicateGroupVM> FindDuplicates(string path)
    {
        var result = new List<DuplicateGroupVM>();
        if (!Directory.Exists(path)) return result;

        // Collect files grouped by size > 1KB
        var sizeGroups = new Dictionary<long, List<string>>();
        try
        {
            var allFiles = FileHelper.SafeFiles(path);
            foreach (var f in allFiles)
            {
                try
                {
                    var fi = new FileInfo(f);
                    // Files under 1024 bytes never reach a size bucket and are never reported.
                    if (fi.Length < 1024) continue;
                    if (!sizeGroups.TryGetValue(fi.Length, out var list)) sizeGroups[fi.Length] = list = new();
                    list.Add(f);
                }
                catch { }
            }
        }
        catch { }

        // Hash files in groups of >1
        foreach (var (size, paths) in sizeGroups.Where(kv => kv.Value.Count > 1))
        {
            // Hashes are compared only within one size bucket, so a match needs both equal length
            // and equal MD5.
            var hashGroups = new Dictionary<string, List<string>>();
            foreach (var p in paths)
            {
                try
                {
                    var hash = ComputeMd5(p);
                    if (!hashGroups.TryGetValue(hash, out var list)) hashGroups[hash] = list = new();
                    list.Add(p);
                }
                catch { }
            }

            // WastedSize counts every copy but one: three copies of a 2 MB file give 4 MB.
            foreach (var (hash, files) in hashGroups.Where(kv => kv.Value.Count > 1))
            {
                var grp = new DuplicateGroupVM
                {
                    Hash = hash[..8] + "…",
                    SizeText = FileHelper.FormatSize(size),
                    WastedSize = size * (files.Count - 1)
                };

                foreach (var f in files)
                {
                    grp.Files.Add(new DuplicateFileVM
                    {
                        Path = f,
                        ShortPath = f.Length > 70 ? "..." + f[^67..] : f,
                        Size = size,
                        SizeText = FileHelper.FormatSize(size),
                        Selected = false // Keep first, select rest
                    });
                }

                // Select all except first
                for (int i = 1; i < grp.Files.Count; i++)
                    grp.Files[i].Selected = true;

                result.Add(grp);
            }
        }
        return result;
    }

    private static string ComputeMd5(string path)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields 32 uppercase hex characters for the 16-byte MD5 digest.
        return Convert.ToHexString(md5.ComputeHash(stream));
    }

    public async Task DeleteSelectedAsync()
    {
        IsScanning = true;
        StatusText = "Suppression des doublons...";
        int deleted = 0;
        long freed = 0;

        await Task.Run(() =>
        {
            foreach (var group in Groups)
            {
                var toDelete = group.Files.Where(f => f.Selected).ToList();
                foreach (var f in toDelete)
                {
                    // A file DeleteSafe reports as not deleted adds nothing to the counts; freed
                    // uses the size recorded at scan time.
                    if (FileHelper.DeleteSafe(f.Path))
                    {
                        deleted++;
                        freed += f.Size;
                    }
                }
            }
        });

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Groups is cleared even when some deletions failed.
            Groups.Clear();
            WastedTotal = 0;
            StatusText = $"✓ {deleted} doublons supprimés — {FileHelper.FormatSize(freed)} libérés";
            OnPropertyChanged(nameof(CanDelete));
        });

        IsScanning = false;
    }
}
