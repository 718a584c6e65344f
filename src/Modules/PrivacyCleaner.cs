/*
 * Finds and erases privacy traces in the user profile: shell and tool histories, recent-file
 * lists, jump lists and trash. ScanAsync checks FileHelper.IsWindows and chooses one of two sets
 * of scanners. Each scanner appends CleanItems to the same ScanResult, and only paths that exist
 * and, for directories, have a non-zero size are added. CleanAsync later takes the items marked
 * Selected and dispatches on CleanItemType. Command items carry special paths: the "__recycle__"
 * sentinel or a Recent folder. Those paths are recognised only there, so the scanners and the
 * cleaner must agree on them.
 */
using LCleanerGUI.Core;

namespace LCleanerGUI.Modules;

/// <summary>
/// Privacy cleaner — historique shell, fichiers récents, corbeilles.
/// </summary>
public class PrivacyCleaner : ICleanModule
{
    public string Name => "Confidentialité";
    public string Icon => "🔒";
    public string Description => "Historique, fichiers récents, traces d'activité";

    /// <summary>
    /// All scanning runs synchronously on the caller's thread, and Task.FromResult only wraps the
    /// finished result.
    /// </summary>
    public Task<ScanResult> ScanAsync(IProgress<string>? progress = null)
    {
        var result = new ScanResult { Category = Name, Icon = Icon };

        if (FileHelper.IsWindows)
        {
            progress?.Report("Historique PowerShell...");
            ScanWindowsHistory(result);
            progress?.Report("Fichiers récents Windows...");
            ScanWindowsRecent(result);
            progress?.Report("Jump lists...");
            ScanWindowsJumpLists(result);
            progress?.Report("Corbeille...");
            ScanWindowsTrash(result);
        }
        else
        {
            progress?.Report("Historique shell...");
            ScanShellHistory(result);
            progress?.Report("Fichiers récents...");
            ScanRecentFiles(result);
            progress?.Report("Corbeilles...");
            ScanAllTrash(result);
        }

        return Task.FromResult(result);
    }

    private void ScanWindowsHistory(ScanResult result)
    {
        (string path, string desc)[] historyFiles =
        [
            (Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "PowerShell", "PSReadLine", "ConsoleHost_history.txt"), "Historique PowerShell"),
            (Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "PowerShell", "PSReadLine", "Visual Studio Code Host_history.txt"), "Historique PowerShell VSCode")
        ];

        foreach (var (path, desc) in historyFiles)
        {
            if (File.Exists(path))
                result.Items.Add(new CleanItem { Path = path, Description = desc, Size = FileHelper.GetFileSize(path), Type = CleanItemType.File });
        }
    }

    private void ScanWindowsRecent(ScanResult result)
    {
        (string path, string desc)[] recentDirs =
        [
            (Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "Recent"), "Fichiers récents Windows")
        ];

        foreach (var (path, desc) in recentDirs)
        {
            if (Directory.Exists(path))
            {
                long size = 0; int count = 0;
                // The inner catch skips a single unreadable shortcut. The outer catch stops
                // enumeration but keeps the partial totals, which are still reported if at least
                // one .lnk was counted.
                try { foreach (var f in Directory.EnumerateFiles(path, "*.lnk")) { try { size += new FileInfo(f).Length; count++; } catch { } } } catch { }
                // This is a Command item rather than a Directory item, so CleanAsync deletes only
                // the top-level .lnk files. The AutomaticDestinations and CustomDestinations
                // subfolders stay in place, and the jump-list scan handles them separately.
                if (count > 0) result.Items.Add(new CleanItem { Path = path, Description = $"{desc} ({count} fichiers)", Size = size, Type = CleanItemType.Command });
            }
        }
    }

    private void ScanWindowsJumpLists(ScanResult result)
    {
        (string path, string desc)[] jlDirs =
        [
            (Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "Recent", "AutomaticDestinations"), "Jump lists automatiques"),
            (Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "Recent", "CustomDestinations"), "Jump lists personnalisées")
        ];

        foreach (var (path, desc) in jlDirs)
        {
            if (Directory.Exists(path))
            {
                var size = FileHelper.GetDirectorySize(path);
                if (size > 0)
                    result.Items.Add(new CleanItem { Path = path, Description = desc, Size = size, Type = CleanItemType.Directory });
            }
        }
    }

    private void ScanWindowsTrash(ScanResult result)
    {
        // The bin is looked for on the drive that holds the system folder. "C:\" is used only when
        // GetPathRoot returns null.
        var recyclePath = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\", "$Recycle.Bin");
        if (!Directory.Exists(recyclePath)) return;
        try
        {
            long totalSize = 0;
            // Each subfolder is sized separately, so one folder that cannot be read loses only its
            // own share of the total.
            foreach (var dir in Directory.EnumerateDirectories(recyclePath))
                try { totalSize += FileHelper.GetDirectorySize(dir); } catch { }
            if (totalSize > 0)
                result.Items.Add(new CleanItem { Path = "__recycle__", Description = "Corbeille Windows", Size = totalSize, Type = CleanItemType.Command });
        }
        catch { }
    }

    private void ScanShellHistory(ScanResult result)
    {
        var home = FileHelper.HomeDir();
        (string path, string desc)[] histories =
        [
            (Path.Combine(home, ".bash_history"), "Historique Bash"),
            (Path.Combine(home, ".zsh_history"), "Historique Zsh"),
            (Path.Combine(home, ".local/share/fish/fish_history"), "Historique Fish"),
            (Path.Combine(home, ".python_history"), "Historique Python"),
            (Path.Combine(home, ".mysql_history"), "Historique MySQL"),
            (Path.Combine(home, ".psql_history"), "Historique PostgreSQL"),
            (Path.Combine(home, ".wget-hsts"), "HSTS wget")
        ];

        foreach (var (path, desc) in histories)
        {
            if (File.Exists(path))
                result.Items.Add(new CleanItem { Path = path, Description = desc, Size = FileHelper.GetFileSize(path), Type = CleanItemType.File });
        }
    }

    private void ScanRecentFiles(ScanResult result)
    {
        var home = FileHelper.HomeDir();
        (string path, string desc)[] recents =
        [
            (Path.Combine(home, ".local/share/recently-used.xbel"), "Fichiers récents (XDG)"),
            (Path.Combine(home, ".recently-used"), "Fichiers récents (legacy)")
        ];

        foreach (var (path, desc) in recents)
        {
            if (File.Exists(path))
                result.Items.Add(new CleanItem { Path = path, Description = desc, Size = FileHelper.GetFileSize(path), Type = CleanItemType.File });
        }
    }

    private void ScanAllTrash(ScanResult result)
    {
        // Only the files subfolder is sized.
        var trash = Path.Combine(FileHelper.HomeDir(), ".local/share/Trash/files");
        if (Directory.Exists(trash))
        {
            var size = FileHelper.GetDirectorySize(trash);
            if (size > 0)
                result.Items.Add(new CleanItem { Path = Path.GetDirectoryName(trash)!, Description = "Corbeille", Size = size, Type = CleanItemType.Directory });
        }
    }

    public async Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null)
    {
        // The selection is copied on the calling thread before Task.Run, so the worker only reads
        // this list.
        var selected = result.Items.Where(i => i.Selected).ToList();
        return await Task.Run(() =>
        {
            int count = 0; long freed = 0;
            for (int i = 0; i < selected.Count; i++)
            {
                var item = selected[i];
                // This throttles progress to every 32nd item plus the last one. For example, 70
                // items report at indices 0, 32, 64 and 69.
                if (i % 32 == 0 || i == selected.Count - 1)
                    progress?.Report($"Effacement ({i + 1}/{selected.Count}) : {item.Description}");

                if (item.Type == CleanItemType.Command)
                {
                    if (item.Path == "__recycle__")
                    {
                        FileHelper.RunPS("Clear-RecycleBin -Force -ErrorAction SilentlyContinue", 20000);
                    }
                    else if (item.Path.Contains("Recent") && Directory.Exists(item.Path))
                    {
                        foreach (var f in FileHelper.SafeFiles(item.Path, false, "*.lnk"))
                            try { File.Delete(f); } catch { }
                    }
                    // For Command items, the count and freed bytes use the size recorded during
                    // the scan. Nothing is measured after deletion.
                    freed += item.Size; count++;
                }
                else if (item.Type == CleanItemType.File)
                {
                    // The whole length is zeroed in 4 KiB blocks and flushed to disk before
                    // deletion, so the text does not stay in the freed blocks. Any open or write
                    // failure is ignored and deletion still runs.
                    try { using var fs = new FileStream(item.Path, FileMode.Open, FileAccess.Write); var buf = new byte[4096]; for (long left = fs.Length; left > 0; left -= buf.Length) fs.Write(buf, 0, (int)Math.Min(left, buf.Length)); fs.Flush(true); } catch { }
                    // The zeroing pass writes in block-sized steps. A 10000-byte file gets writes
                    // of 4096, 4096 and 1808 bytes. After that, the file is counted only when
                    // DeleteMeasured reports at least one deletion, and its freed bytes come from
                    // that result.
                    var r = FileHelper.DeleteMeasured(item.Path);
                    if (r.Count > 0) { freed += r.Freed; count++; }
                }
                else
                {
                    // Directory items, such as jump lists and the Linux trash, are deleted without
                    // overwriting. They are counted only when DeleteMeasured reports that
                    // something was removed.
                    var r = FileHelper.DeleteMeasured(item.Path);
                    if (r.Count > 0) { freed += r.Freed; count++; }
                }
            }
            // Count is the number of items that were counted, not the number of files inside them.
            return (count, freed);
        });
    }
}
