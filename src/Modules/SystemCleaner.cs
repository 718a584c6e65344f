using System.Runtime.InteropServices;
using LCleanerGUI.Core;

namespace LCleanerGUI.Modules;

/// <summary>
/// System cleaner — fichiers temporaires, cache Windows Update, dumps, rapports d'erreurs, miniatures.
/// </summary>
public class SystemCleaner : ICleanModule
{
    public string Name => "Base Système";
    public string Icon => "⚙️";
    public string Description => "Fichiers temporaires, rapports d'erreurs, cache des miniatures";

    public Task<ScanResult> ScanAsync(IProgress<string>? progress = null)
    {
        var result = new ScanResult { Category = Name, Icon = Icon };

        // Each platform has its own set of locations. Nothing from the other platform is scanned.
        if (FileHelper.IsWindows)
        {
            var local = FileHelper.LocalAppData();
            var win = FileHelper.WinDir();
            progress?.Report("Fichiers temporaires...");
            // The user's temp folder is usually LocalAppData\Temp itself; the second one is then skipped.
            CleanLocations.AddDirectory(result, Path.GetTempPath(), "Fichiers temporaires de l'utilisateur");
            CleanLocations.AddDirectory(result, Path.Combine(local, "Temp"), "Fichiers temporaires de l'utilisateur");
            CleanLocations.AddDirectory(result, Path.Combine(win, "Temp"), "Fichiers temporaires de Windows");
            progress?.Report("Cache Windows Update...");
            CleanLocations.AddDirectory(result, Path.Combine(win, "SoftwareDistribution", "Download"), "Cache Windows Update");
            progress?.Report("Dumps mémoire et rapports d'erreurs...");
            CleanLocations.AddDirectory(result, Path.Combine(win, "Minidump"), "Dumps mémoire");
            CleanLocations.AddDirectory(result, Path.Combine(local, "Microsoft", "Windows", "WER"), "Rapports d'erreurs");
            CleanLocations.AddDirectory(result, Path.Combine(FileHelper.RoamingAppData(), "Microsoft", "Windows", "WER"), "Rapports d'erreurs");
            progress?.Report("Cache des miniatures...");
            // Only the thumbcache_*.db files: the Explorer folder also holds the icon cache.
            foreach (var f in FileHelper.SafeFiles(Path.Combine(local, "Microsoft", "Windows", "Explorer"), false, "thumbcache_*.db"))
                CleanLocations.AddFile(result, f, "Cache des miniatures");
        }
        else
        {
            progress?.Report("Fichiers temporaires...");
            ScanUserTemp(result);
            progress?.Report("Cache des miniatures...");
            CleanLocations.AddDirectory(result, Path.Combine(FileHelper.HomeDir(), ".cache", "thumbnails"), "Cache des miniatures");
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// The temp folder is shared by every user here, so each of its entries is an item of its own,
    /// and only the entries the current user owns are listed: even as root, other users' files stay.
    /// Links are left out, and so are entries holding no bytes (a session's sockets, for instance).
    /// </summary>
    private static void ScanUserTemp(ScanResult result)
    {
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(Path.GetTempPath()); } catch { return; }
        var uid = geteuid();
        foreach (var e in entries)
        {
            try { if ((File.GetAttributes(e) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
            if (OwnerOf(e) != uid) continue;
            if (Directory.Exists(e)) CleanLocations.AddDirectory(result, e, "Fichiers temporaires");
            else CleanLocations.AddFile(result, e, "Fichiers temporaires");
        }
    }

    [DllImport("libc")] private static extern uint geteuid();
    [DllImport("libc", SetLastError = true)] private static extern int statx(int dirfd, string path, int flags, uint mask, byte[] buffer);

    /// <summary>
    /// The owner's uid, or null when it cannot be read. statx is used because its buffer has the
    /// same layout on every architecture (stx_uid at byte 20), unlike struct stat.
    /// </summary>
    private static uint? OwnerOf(string path)
    {
        const int AtFdCwd = -100, AtSymlinkNoFollow = 0x100;
        const uint StatxUid = 0x8;
        var buf = new byte[256];
        try { return statx(AtFdCwd, path, AtSymlinkNoFollow, StatxUid, buf) == 0 ? BitConverter.ToUInt32(buf, 20) : null; }
        catch { return null; }
    }

    public Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null)
        => CleanLocations.CleanSelected(result, progress);
}

/// <summary>
/// What the System, Browsers and Packages modules share: every location is a plain file or folder
/// to empty, listed once, and only when it holds something.
/// </summary>
internal static class CleanLocations
{
    public static void AddDirectory(ScanResult result, string path, string description)
    {
        if (!Directory.Exists(path) || Listed(result, path)) return;
        var size = FileHelper.GetDirectorySize(path);
        if (size > 0)
            result.Items.Add(new CleanItem { Path = path, Description = description, Size = size, Type = CleanItemType.Directory });
    }

    public static void AddFile(ScanResult result, string path, string description)
    {
        if (!File.Exists(path) || Listed(result, path)) return;
        var size = FileHelper.GetFileSize(path);
        if (size > 0)
            result.Items.Add(new CleanItem { Path = path, Description = description, Size = size, Type = CleanItemType.File });
    }

    /// <summary>Two names for one place (Windows' temp folder and LocalAppData\Temp) are listed once, so never counted twice.</summary>
    private static bool Listed(ScanResult result, string path)
    {
        var cmp = FileHelper.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var key = Normalize(path);
        return result.Items.Any(i => string.Equals(Normalize(i.Path), key, cmp));
    }

    private static string Normalize(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Deletes the selected items; the count and the bytes are what was really removed.</summary>
    public static async Task<(int Count, long Freed)> CleanSelected(ScanResult result, IProgress<string>? progress)
    {
        // The selection is copied before the background task starts, so later toggles in the UI do
        // not change what gets cleaned.
        var selected = result.Items.Where(i => i.Selected).ToList();
        return await Task.Run(() =>
        {
            int count = 0; long freed = 0;
            for (int i = 0; i < selected.Count; i++)
            {
                var item = selected[i];
                progress?.Report($"Effacement ({i + 1}/{selected.Count}) : {item.Description}");
                var r = FileHelper.DeleteMeasured(item.Path);
                if (r.Count > 0) { freed += r.Freed; count++; }
            }
            return (count, freed);
        });
    }
}
