using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace LCleanerGUI.Core;

/// <summary>What a deletion really removed: files deleted and the bytes they held.</summary>
public readonly record struct DeleteReport(int Count, long Freed);

/// <summary>One ready drive as the drive lists show it.</summary>
public sealed record DriveSnapshot(string Name, string Letter, string Label, string Kind, long TotalSize, long FreeSpace, long TotalFreeSpace);

/// <summary>File-system, PowerShell and formatting helpers shared by every page and module.</summary>
public static class FileHelper
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    static readonly string[] Units = { "o", "Ko", "Mo", "Go", "To" };
    static readonly NumberFormatInfo French = new() { NumberDecimalSeparator = "," };

    /// <summary>Size in French units, e.g. 512 o, 1,5 Ko, 3,2 Go.</summary>
    public static string FormatSize(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        return unit == 0 ? $"{bytes} o" : value.ToString("0.#", French) + " " + Units[unit];
    }

    public static string HomeDir() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // DoNotVerify: the folder may not exist yet (a new account); its path is still the right one.
    public static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    public static string RoamingAppData() => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    /// <summary>The Windows folder; "" off Windows.</summary>
    public static string WinDir() => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Runs Windows PowerShell with the script and returns its standard output; "" off Windows,
    /// when it cannot start, exits with an error or passes the timeout (it is then killed).
    /// </summary>
    public static string RunPS(string script, int timeoutMs)
    {
        if (!IsWindows) return "";
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // -EncodedCommand takes the script as Base64 UTF-16, so no quoting can break it.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
                "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script));
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", encoded })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return "";
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return "";
            }
            return p.ExitCode == 0 ? output.GetAwaiter().GetResult() : "";
        }
        catch { return ""; }
    }

    public static long GetFileSize(string path)
    {
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    /// <summary>Total size of the files under path; unreadable parts count as 0.</summary>
    public static long GetDirectorySize(string path)
    {
        long total = 0;
        foreach (var f in SafeFiles(path)) total += GetFileSize(f);
        return total;
    }

    static bool IsLink(string dir)
    {
        try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }
    }

    /// <summary>
    /// Files under root, listed lazily folder by folder. Folders that cannot be read are skipped,
    /// directory links (symlinks, junctions) are not followed, and nothing throws.
    /// </summary>
    public static IEnumerable<string> SafeFiles(string root, bool recursive = true, string pattern = "*")
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files;
            try { files = Directory.GetFiles(dir, pattern); } catch { continue; }
            foreach (var f in files) yield return f;
            if (!recursive) continue;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { continue; }
            foreach (var s in subs)
                if (!IsLink(s)) pending.Push(s);
        }
    }

    /// <summary>
    /// Deletes a file, or every file inside a folder (the folder itself stays, its emptied
    /// subfolders go). Locked or protected files are skipped. Returns what was really removed.
    /// </summary>
    public static DeleteReport DeleteMeasured(string path)
    {
        if (File.Exists(path))
        {
            long size = GetFileSize(path);
            return DeleteSafe(path) ? new DeleteReport(1, size) : default;
        }
        if (!Directory.Exists(path) || IsLink(path)) return default;
        int count = 0; long freed = 0;
        foreach (var f in SafeFiles(path))
        {
            long size = GetFileSize(f);
            if (DeleteSafe(f)) { count++; freed += size; }
        }
        RemoveEmptyFolders(path);
        return new DeleteReport(count, freed);
    }

    static void RemoveEmptyFolders(string dir)
    {
        string[] subs;
        try { subs = Directory.GetDirectories(dir); } catch { return; }
        foreach (var s in subs)
        {
            if (IsLink(s)) continue;
            RemoveEmptyFolders(s);
            try { if (!Directory.EnumerateFileSystemEntries(s).Any()) Directory.Delete(s); } catch { }
        }
    }

    /// <summary>True only when the file is gone afterwards.</summary>
    public static bool DeleteSafe(string file)
    {
        try { File.Delete(file); } catch { }
        return !File.Exists(file);
    }

    /// <summary>
    /// The ready fixed and removable drives. With excludeSystem the drive that holds the system
    /// (Windows' drive, or / elsewhere) is left out: no image is restored onto the running system.
    /// </summary>
    public static List<DriveSnapshot> QueryDrives(bool excludeSystem)
    {
        var systemRoot = IsWindows ? Path.GetPathRoot(WinDir()) ?? "C:\\" : "/";
        var list = new List<DriveSnapshot>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                if (excludeSystem && string.Equals(d.Name, systemRoot, StringComparison.OrdinalIgnoreCase)) continue;
                var letter = d.Name.Length > 1 ? d.Name.TrimEnd('\\', '/') : d.Name;
                list.Add(new DriveSnapshot(d.Name, letter, d.VolumeLabel,
                    d.DriveType == DriveType.Removable ? "Amovible" : "Disque local", d.TotalSize, d.AvailableFreeSpace, d.TotalFreeSpace));
            }
            catch { }
        }
        return list;
    }
}
