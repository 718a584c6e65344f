using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using Avalonia.Threading;
using LCleanerGUI.Core;
using Microsoft.Win32;

namespace LCleanerGUI.ViewModels;

/// <summary>One installed program as its Uninstall registry key describes it.</summary>
public class InstalledAppVM
{
    public string DisplayName { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>EstimatedSize as stored: kibibytes; 0 when the key gives none.</summary>
    public long SizeKb { get; init; }
    public DateTime? InstalledOn { get; init; }
    public string UninstallString { get; init; } = "";

    public string SizeText => SizeKb > 0 ? FileHelper.FormatSize(SizeKb * 1024) : "—";
    public string InstallDate => InstalledOn?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
}

/// <summary>
/// Backs the uninstall page: the programs listed in the Uninstall keys, filtered as the user types
/// and sorted by the chosen option. Windows only; elsewhere the list stays empty.
/// </summary>
public class UninstallViewModel : ViewModelBase
{
    const string NeedsWindows = "La liste des programmes installés nécessite Windows.";

    List<InstalledAppVM> _all = new();

    public ObservableCollection<InstalledAppVM> FilteredApps { get; } = new();

    /// <summary>In the order Arrange reads SortIndex.</summary>
    public List<string> SortOptions { get; } = new()
    {
        "Trier par nom", "Trier par taille", "Trier par date d'installation", "Trier par éditeur"
    };

    private string _searchText = "";
    public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) ApplyFilter(); } }

    private int _sortIndex;
    public int SortIndex { get => _sortIndex; set { if (Set(ref _sortIndex, value)) ApplyFilter(); } }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    private string _countText = "";
    public string CountText { get => _countText; set => Set(ref _countText, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    public UninstallViewModel()
    {
        // Fire-and-forget: the constructor cannot await; the list fills in after the view shows.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        if (!FileHelper.IsWindows)
        {
            _all = new();
            ApplyFilter();
            StatusText = NeedsWindows;
            return;
        }
        IsBusy = true;
        StatusText = "Lecture des programmes installés…";
        var apps = await Task.Run(ReadInstalled);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _all = apps;
            ApplyFilter();
            StatusText = "";
        });
        IsBusy = false;
    }

    /// <summary>
    /// Starts the program's own uninstaller (its UninstallString, not the quiet one: the user sees
    /// and answers it). Through the shell, so an uninstaller that needs elevation gets its UAC prompt.
    /// </summary>
    public void Uninstall(InstalledAppVM app)
    {
        try
        {
            var (exe, args) = StartupViewModel.SplitCommand(app.UninstallString);
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            StatusText = $"Désinstallation de « {app.DisplayName} » lancée : suivez son assistant, puis cliquez sur Actualiser.";
        }
        catch
        {
            StatusText = $"Impossible de lancer la désinstallation de « {app.DisplayName} ».";
        }
    }

    void ApplyFilter()
    {
        FilteredApps.Clear();
        foreach (var a in Arrange(_all, _searchText, _sortIndex)) FilteredApps.Add(a);
        CountText = FilteredApps.Count > 1 ? $"{FilteredApps.Count} programmes" : $"{FilteredApps.Count} programme";
    }

    static readonly StringComparer Text = StringComparer.InvariantCultureIgnoreCase;

    /// <summary>
    /// The rows whose name or publisher contains the search, in the order of sortIndex (SortOptions):
    /// 0 name A→Z, 1 largest first, 2 latest install first, 3 publisher A→Z. Unknown sizes, dates
    /// and publishers go last; ties fall back to the name.
    /// </summary>
    public static IEnumerable<InstalledAppVM> Arrange(IEnumerable<InstalledAppVM> apps, string search, int sortIndex)
    {
        var s = search.Trim();
        var q = apps.Where(a => s.Length == 0
            || a.DisplayName.Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || a.Publisher.Contains(s, StringComparison.CurrentCultureIgnoreCase));
        return sortIndex switch
        {
            1 => q.OrderByDescending(a => a.SizeKb).ThenBy(a => a.DisplayName, Text),
            2 => q.OrderByDescending(a => a.InstalledOn ?? DateTime.MinValue).ThenBy(a => a.DisplayName, Text),
            3 => q.OrderBy(a => a.Publisher.Length == 0).ThenBy(a => a.Publisher, Text).ThenBy(a => a.DisplayName, Text),
            _ => q.OrderBy(a => a.DisplayName, Text)
        };
    }

    /// <summary>
    /// Builds a row from one Uninstall key's values, or null for what the page leaves out: no
    /// DisplayName, no UninstallString, or SystemComponent = 1 (updates and parts Windows hides).
    /// EstimatedSize is a DWORD in KiB; InstallDate a yyyyMMdd string.
    /// </summary>
    public static InstalledAppVM? ToRow(Func<string, object?> value)
    {
        var name = (value("DisplayName") as string)?.Trim();
        var command = (value("UninstallString") as string)?.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(command)) return null;
        if (value("SystemComponent") is int system && system == 1) return null;
        return new InstalledAppVM
        {
            DisplayName = name,
            Publisher = (value("Publisher") as string)?.Trim() ?? "",
            Version = (value("DisplayVersion") as string)?.Trim() ?? "",
            SizeKb = value("EstimatedSize") is int kb && kb > 0 ? kb : 0,
            InstalledOn = DateTime.TryParseExact(value("InstallDate") as string, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
            UninstallString = command
        };
    }

    /// <summary>The 64-bit and 32-bit machine-wide lists, then the current user's.</summary>
    static List<InstalledAppVM> ReadInstalled()
    {
        var list = new List<InstalledAppVM>();
        if (!OperatingSystem.IsWindows()) return list;
        var sources = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
        };
        foreach (var (root, path) in sources)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                if (key == null) continue;
                foreach (var sub in key.GetSubKeyNames())
                {
                    // One unreadable key skips that program only.
                    try
                    {
                        using var k = key.OpenSubKey(sub);
                        if (k != null && ToRow(k.GetValue) is { } row) list.Add(row);
                    }
                    catch { }
                }
            }
            catch { }
        }
        return list;
    }
}
