using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// Backs the sync page: makes Dest match Source by copying what is new or different and, in mirror
/// mode, deleting what Source no longer has. Plain file work, so it runs on every system.
/// </summary>
public class SyncViewModel : ViewModelBase
{
    private string _source = "";
    public string Source { get => _source; set { if (Set(ref _source, value)) OnPropertyChanged(nameof(CanRun)); } }

    private string _dest = "";
    public string Dest { get => _dest; set { if (Set(ref _dest, value)) OnPropertyChanged(nameof(CanRun)); } }

    private bool _mirror;
    public bool Mirror { get => _mirror; set => Set(ref _mirror, value); }

    private bool _isRunning;
    public bool IsRunning { get => _isRunning; set { if (Set(ref _isRunning, value)) OnPropertyChanged(nameof(CanRun)); } }

    /// <summary>
    /// Two existing folders, neither inside the other (a copy into its own source would never end,
    /// a mirror of a parent would delete the source), and no run going.
    /// </summary>
    public bool CanRun => !_isRunning && Separate(_source, _dest);

    private bool _showProgress;
    public bool ShowProgress { get => _showProgress; set => Set(ref _showProgress, value); }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private CancellationTokenSource? _cts;

    private static bool Separate(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || !Directory.Exists(a) || !Directory.Exists(b)) return false;
        var x = WithSeparator(a);
        var y = WithSeparator(b);
        var cmp = FileHelper.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return !x.StartsWith(y, cmp) && !y.StartsWith(x, cmp);
    }

    /// <summary>Full path ending in one separator, so /data/a is not taken as inside /data/ab.</summary>
    private static string WithSeparator(string p)
    {
        var full = Path.GetFullPath(p);
        return Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
    }

    public async Task RunAsync()
    {
        if (!CanRun) return;
        string src = Path.GetFullPath(_source), dst = Path.GetFullPath(_dest);
        bool mirror = _mirror;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        IsRunning = true;
        ShowProgress = true;
        Progress = 0;
        Status = "Comparaison des dossiers…";

        var counts = await Task.Run(() => Sync(src, dst, mirror, token));

        // IsRunning goes false first: progress posts still queued then see it and drop themselves.
        IsRunning = false;
        Progress = token.IsCancellationRequested ? Progress : 100;
        var summary = Summary(counts) + (counts.Errors > 0 ? $", {counts.Errors} erreur(s)" : "");
        Status = token.IsCancellationRequested ? $"Synchronisation annulée : {summary}." : $"✓ Synchronisation terminée : {summary}.";
        _cts = null;
    }

    /// <summary>Stops the run before its next file; the file being copied is finished first.</summary>
    public void Cancel() => _cts?.Cancel();

    private record struct Counts(int Copied, int Deleted, int Unchanged, int Errors);

    private static string Summary(Counts c) => $"{c.Copied} copié(s), {c.Deleted} supprimé(s), {c.Unchanged} inchangé(s)";

    private Counts Sync(string src, string dst, bool mirror, CancellationToken token)
    {
        var c = new Counts();
        var sourceFiles = FileHelper.SafeFiles(src).ToList();
        var extra = mirror
            ? FileHelper.SafeFiles(dst).Where(f => !File.Exists(Path.Combine(src, Path.GetRelativePath(dst, f)))).ToList()
            : new List<string>();
        int total = sourceFiles.Count + extra.Count, done = 0, shown = -1;

        foreach (var f in sourceFiles)
        {
            if (token.IsCancellationRequested) return c;
            var target = Path.Combine(dst, Path.GetRelativePath(src, f));
            try
            {
                var s = new FileInfo(f);
                var d = new FileInfo(target);
                if (d.Exists && d.Length == s.Length && Math.Abs((d.LastWriteTimeUtc - s.LastWriteTimeUtc).TotalSeconds) <= 2)
                    c.Unchanged++;
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(f, target, true);
                    // The copy carries the source's time so the next run sees it as unchanged.
                    File.SetLastWriteTimeUtc(target, s.LastWriteTimeUtc);
                    c.Copied++;
                }
            }
            catch { c.Errors++; }
            Report(++done, total, ref shown, c);
        }

        foreach (var f in extra)
        {
            if (token.IsCancellationRequested) return c;
            if (FileHelper.DeleteSafe(f)) c.Deleted++; else c.Errors++;
            Report(++done, total, ref shown, c);
        }
        if (mirror) RemoveFoldersNotIn(dst, src);
        return c;
    }

    /// <summary>
    /// Mirror mode: folders of Dest that Source does not have, deepest first, once emptied. Folder
    /// links are left alone, as SafeFiles does not enter them.
    /// </summary>
    private static void RemoveFoldersNotIn(string dst, string src)
    {
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        List<string> dirs;
        try { dirs = Directory.EnumerateDirectories(dst, "*", opts).OrderByDescending(d => d.Length).ToList(); }
        catch { return; }
        foreach (var d in dirs)
        {
            if (Directory.Exists(Path.Combine(src, Path.GetRelativePath(dst, d)))) continue;
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }
    }

    /// <summary>Posts progress to the UI only when the whole percent changes, not once per file.</summary>
    private void Report(int done, int total, ref int shown, Counts c)
    {
        int pct = done * 100 / total;
        if (pct == shown) return;
        shown = pct;
        var text = $"{done} / {total} — {Summary(c)}";
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsRunning) return;
            Progress = pct;
            Status = text;
        });
    }
}
