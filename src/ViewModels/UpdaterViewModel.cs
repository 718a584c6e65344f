using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

/// <summary>One available upgrade as winget lists it.</summary>
public class UpdateItemVM
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>"installed → available", e.g. "2.43.0 → 2.44.0".</summary>
    public string VersionText { get; set; } = "";
}

/// <summary>
/// Backs the updater page: lists the upgrades winget offers and runs them, one or all, in the
/// background. Windows only; elsewhere the list stays empty and Status says so.
/// </summary>
public class UpdaterViewModel : ViewModelBase
{
    const string NeedsWindows = "La mise à jour des programmes nécessite Windows (winget).";
    const int ListTimeoutMs = 120_000;
    // An installer can sit for a long time (downloads, prompts of its own); past this it is killed.
    const int UpgradeTimeoutMs = 3_600_000;

    // The agreements are accepted up front: with the output redirected nobody could answer winget's
    // prompts, and --disable-interactivity makes it fail instead of waiting for one.
    static readonly string[] CommonArgs =
        { "--accept-source-agreements", "--accept-package-agreements", "--disable-interactivity" };

    public ObservableCollection<UpdateItemVM> Updates { get; } = new();

    private bool _busy;
    /// <summary>CanAct is derived from the busy flag, so both notify together.</summary>
    private bool Busy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(CanAct)); } }
    public bool CanAct => !_busy;

    public bool HasUpdates => Updates.Count > 0;

    private bool _empty;
    /// <summary>True only after a search that ran and found nothing (not while searching or after a failure).</summary>
    public bool Empty { get => _empty; private set => Set(ref _empty, value); }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    public UpdaterViewModel()
    {
        // Fire-and-forget: the constructor cannot await; the list fills in once winget answers.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (_busy) return;
        if (!FileHelper.IsWindows) { Status = NeedsWindows; return; }
        Busy = true;
        Status = "Recherche des mises à jour…";
        Status = await LoadListAsync();
        Busy = false;
    }

    public void UpdateOne(UpdateItemVM item) =>
        _ = UpgradeAsync(new[] { "upgrade", "--id", item.Id, "-e" }, $"Mise à jour de {item.Name}…",
            $"✓ {item.Name} est à jour.", $"La mise à jour de {item.Name} a échoué");

    public void UpdateAll() =>
        _ = UpgradeAsync(new[] { "upgrade", "--all" }, "Mise à jour de tous les programmes…",
            "✓ Toutes les mises à jour sont installées.", "Certaines mises à jour ont échoué");

    /// <summary>
    /// Runs one winget upgrade, shows its progress, then searches again so the list matches what
    /// is installed now; the result is set last so the search does not hide it.
    /// </summary>
    async Task UpgradeAsync(string[] args, string startText, string okText, string failText)
    {
        if (_busy) return;
        if (!FileHelper.IsWindows) { Status = NeedsWindows; return; }
        Busy = true;
        Status = startText;
        // TryAdd: winget can list one Id twice (user and machine installs).
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var u in Updates) names.TryAdd(u.Id, u.Name);
        var result = await Task.Run(() => RunWinget(args.Concat(CommonArgs), UpgradeTimeoutMs, line =>
        {
            // With --all winget opens each package with "(i/n) <localized text> Name [Id] …": the
            // counter and the bracketed Id do not depend on the language.
            var m = Regex.Match(line, @"^\((\d+)/(\d+)\).*\[([^\]]+)\]");
            if (!m.Success) return;
            var name = names.TryGetValue(m.Groups[3].Value, out var n) ? n : m.Groups[3].Value;
            Dispatcher.UIThread.Post(() => Status = $"Mise à jour {m.Groups[1].Value}/{m.Groups[2].Value} : {name}…");
        }));
        await LoadListAsync();
        Status = result == null
            ? "winget n'a pas pu être lancé ou n'a pas répondu à temps."
            : result.Value.Code == 0 ? okText : $"{failText} (code winget 0x{result.Value.Code:X8}).";
        Busy = false;
    }

    /// <summary>Runs `winget upgrade`, fills Updates and returns the status line to show.</summary>
    async Task<string> LoadListAsync()
    {
        Empty = false;
        var result = await Task.Run(() => RunWinget(new[] { "upgrade" }.Concat(CommonArgs), ListTimeoutMs, null));
        var rows = result == null ? new List<UpdateItemVM>() : ParseUpgradeTable(result.Value.Output);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Updates.Clear();
            foreach (var r in rows) Updates.Add(r);
            OnPropertyChanged(nameof(HasUpdates));
            Empty = result != null && rows.Count == 0;
        });
        if (result == null) return "winget est introuvable ou n'a pas répondu. Installez « App Installer » depuis le Microsoft Store.";
        return rows.Count switch
        {
            0 => "Aucune mise à jour disponible.",
            1 => "1 mise à jour disponible.",
            var n => $"{n} mises à jour disponibles."
        };
    }

    /// <summary>
    /// Starts winget and returns its exit code and standard output (UTF-8), or null when it could
    /// not start or passed the timeout (it is then killed). onLine sees each finished output line.
    /// </summary>
    static (int Code, string Output)? RunWinget(IEnumerable<string> args, int timeoutMs, Action<string>? onLine)
    {
        try
        {
            var psi = new ProcessStartInfo("winget")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return null;
            _ = p.StandardError.ReadToEndAsync();
            var output = Task.Run(() =>
            {
                var all = new StringBuilder();
                var line = new StringBuilder();
                var buf = new char[4096];
                int n;
                while ((n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
                {
                    all.Append(buf, 0, n);
                    if (onLine == null) continue;
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] != '\n') { line.Append(buf[i]); continue; }
                        onLine(VisibleText(line.ToString()));
                        line.Clear();
                    }
                }
                return all.ToString();
            });
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return null;
            }
            return (p.ExitCode, output.GetAwaiter().GetResult());
        }
        catch { return null; }
    }

    static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);

    /// <summary>
    /// What a terminal would finally show for one output line: escape sequences dropped and, since
    /// winget redraws its spinner and progress bar with carriage returns, only the last non-blank
    /// text written after a CR.
    /// </summary>
    static string VisibleText(string rawLine)
    {
        var parts = Ansi.Replace(rawLine, "").TrimEnd('\r').Split('\r');
        for (int i = parts.Length - 1; i >= 0; i--)
            if (parts[i].Trim().Length > 0) return parts[i].TrimEnd();
        return "";
    }

    /// <summary>
    /// Reads the table `winget upgrade` prints. The header is the line just before the line of
    /// dashes; its words give the column starts whatever the language (Name/Nom, Id, Version,
    /// Available/Disponible, Source). Positions count terminal cells, as winget pads them, so a
    /// name in wide (CJK) characters keeps the next columns in place. Rows end at the first line
    /// that does not fit the columns: the summary ("2 upgrades available.") or a blank line.
    /// Truncated names keep winget's "…".
    /// </summary>
    public static List<UpdateItemVM> ParseUpgradeTable(string output)
    {
        var rows = new List<UpdateItemVM>();
        var lines = output.Split('\n').Select(VisibleText).ToList();
        // A spinner frame is a single '-', so the separator needs more than one dash.
        int dashes = lines.FindIndex(l => l.Trim().Length > 1 && l.Trim().All(c => c == '-'));
        if (dashes < 1) return rows;

        var starts = new List<int> { 0 };
        var header = Cells(lines[dashes - 1]);
        for (int i = 1; i < header.Count; i++)
            if (header[i].Text != " " && header[i - 1].Text == " ") starts.Add(header[i].Cell);
        // Name, Id, Version and Available are needed; Source may follow.
        if (starts.Count < 4) return rows;

        for (int r = dashes + 1; r < lines.Count; r++)
        {
            var cols = SplitRow(Cells(lines[r]), starts);
            if (cols == null) break;
            rows.Add(new UpdateItemVM { Name = cols[0], Id = cols[1], VersionText = $"{cols[2]} → {cols[3]}" });
        }
        return rows;
    }

    /// <summary>
    /// Cuts a row at the column starts, or null when it is not a row: each of the Id, Version and
    /// Available columns must begin exactly at its start right after a space (winget left-aligns
    /// and separates columns), and the Id holds no space.
    /// </summary>
    static string[]? SplitRow(List<(int Cell, string Text)> row, List<int> starts)
    {
        for (int k = 1; k < 4; k++)
        {
            int at = row.FindIndex(c => c.Cell == starts[k]);
            if (at < 1 || row[at].Text == " " || row[at - 1].Text != " ") return null;
        }
        var cols = new string[4];
        for (int k = 0; k < 4; k++)
        {
            int end = k + 1 < starts.Count ? starts[k + 1] : int.MaxValue;
            cols[k] = string.Concat(row.Where(c => c.Cell >= starts[k] && c.Cell < end).Select(c => c.Text)).Trim();
        }
        return cols[1].Contains(' ') ? null : cols;
    }

    /// <summary>The characters of a line with the terminal cell each one starts at.</summary>
    static List<(int Cell, string Text)> Cells(string line)
    {
        var list = new List<(int, string)>();
        int cell = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            list.Add((cell, rune.ToString()));
            cell += IsWide(rune.Value) ? 2 : 1;
        }
        return list;
    }

    /// <summary>East Asian wide and fullwidth characters take two cells in a console.</summary>
    static bool IsWide(int v) =>
        v >= 0x1100 && (v <= 0x115F || (v >= 0x2E80 && v <= 0xA4CF && v != 0x303F) ||
        (v >= 0xAC00 && v <= 0xD7A3) || (v >= 0xF900 && v <= 0xFAFF) || (v >= 0xFE30 && v <= 0xFE4F) ||
        (v >= 0xFF00 && v <= 0xFF60) || (v >= 0xFFE0 && v <= 0xFFE6) || (v >= 0x1F300 && v <= 0x1F64F) ||
        (v >= 0x1F900 && v <= 0x1F9FF) || (v >= 0x20000 && v <= 0x3FFFD));
}
