/*
 * Drives the cleaning screen: the user picks one of four cleaning modules, scans it, sees the
 * results grouped into one row per description, unticks rows and cleans. ScanAsync runs the
 * module's scan on the thread pool and keeps both the result and the module that made it.
 * CleanAsync pushes the unticked rows back onto that result and hands it to the same module.
 * TotalSelected tracks the bytes of the ticked rows and, together with the two busy flags, decides
 * whether scanning and cleaning are enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LCleanerGUI.Core;
using LCleanerGUI.Modules;

namespace LCleanerGUI.ViewModels;

public class CleanItemVM : ViewModelBase
{
    private bool _selected = true;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public string Description { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string Path { get; set; } = "";
}

public class CleanerViewModel : ViewModelBase
{
    private readonly List<ICleanModule> _modules;

    public List<string> ModuleNames { get; }

    private int _selectedModuleIndex;
    public int SelectedModuleIndex { get => _selectedModuleIndex; set => Set(ref _selectedModuleIndex, value); }

    public ObservableCollection<CleanItemVM> Items { get; } = new();

    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        // CanScan and CanClean both read this flag, so each change is announced for both.
        set { Set(ref _isScanning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanClean)); }
    }

    private bool _isCleaning;
    public bool IsCleaning
    {
        get => _isCleaning;
        set { Set(ref _isCleaning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanClean)); }
    }

    private string _statusText = "Sélectionnez un module et cliquez sur Analyser";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private long _totalSelected;
    public long TotalSelected
    {
        get => _totalSelected;
        // CanClean also needs a non-zero total, so unticking every row disables cleaning.
        set { Set(ref _totalSelected, value); OnPropertyChanged(nameof(TotalSelectedText)); OnPropertyChanged(nameof(CanClean)); }
    }
    public string TotalSelectedText => FileHelper.FormatSize(_totalSelected) + " sélectionnés";

    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanClean => !IsScanning && !IsCleaning && Items.Count > 0 && _totalSelected > 0;

    private ScanResult? _lastResult;
    private ICleanModule? _lastModule;

    public CleanerViewModel()
    {
        _modules = new List<ICleanModule>
        {
            new SystemCleaner(),
            new BrowserCleaner(),
            new PackageCleaner(),
            new PrivacyCleaner()
        };
        // Names are built in the same order as _modules, so SelectedModuleIndex points into both
        // lists alike.
        ModuleNames = _modules.Select(m => m.Icon + "  " + m.Name).ToList();
    }

    public async Task ScanAsync()
    {
        IsScanning = true;
        Items.Clear();
        TotalSelected = 0;
        StatusText = "Analyse en cours...";

        // The index is read when the scan starts; CleanAsync hands the result back to this module,
        // even if another one is chosen in between.
        var module = _modules[_selectedModuleIndex];
        var progress = new Progress<string>(msg => StatusText = msg);

        // The scan runs on the thread pool; the Progress, made on the UI thread, posts each
        // message back to it ahead of the summary below, which stays the last line shown.
        _lastResult = await Task.Run(() => module.ScanAsync(progress));
        _lastModule = module;

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Grouper les résultats par description
            var grouped = _lastResult.Items
                .GroupBy(i => i.Description)
                .OrderByDescending(g => g.Sum(i => i.Size))
                .ToList();

            foreach (var group in grouped)
            {
                long total = group.Sum(i => i.Size);
                int count = group.Count();
                Items.Add(new CleanItemVM
                {
                    Description = group.Key,
                    SizeText = FileHelper.FormatSize(total),
                    Path = count == 1 ? group.First().Path : $"{count} éléments"
                });
                // A row stands for its whole group, so a tick moves the group's size in or out of
                // the selected total.
                var row = Items[^1];
                // For a group of three items of 10, 20 and 30 bytes the total is 60, so unticking
                // the row subtracts 60 and ticking it again adds 60 back.
                row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CleanItemVM.Selected)) TotalSelected += row.Selected ? total : -total; };
            }

            // Rows start ticked, so the total starts at the size of the whole result.
            TotalSelected = _lastResult.TotalSize;
            StatusText = _lastResult.Count > 0
                ? $"{_lastResult.Count} éléments trouvés — {FileHelper.FormatSize(_lastResult.TotalSize)}"
                : "Rien à nettoyer ici";
        });

        IsScanning = false;
    }

    public async Task CleanAsync()
    {
        // Works only between a scan and a clean, because a finished clean sets the result back to
        // null.
        if (_lastResult == null) return;

        IsCleaning = true;
        StatusText = "Nettoyage en cours...";

        var module = _lastModule!;
        // Each row stands for every item of its description, so an unticked row leaves them out.
        var unticked = Items.Where(r => !r.Selected).Select(r => r.Description).ToHashSet();
        // This only unticks; items under ticked rows keep whatever selection they had from the
        // scan.
        foreach (var item in _lastResult.Items) if (unticked.Contains(item.Description)) item.Selected = false;
        // Posting through the dispatcher keeps each status update on the UI thread, whichever
        // thread reports the progress.
        var progress = new Progress<string>(msg =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = msg));

        var (cleaned, freed) = await Task.Run(() => module.CleanAsync(_lastResult, progress));

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            Items.Clear();
            TotalSelected = 0;
            // Dropping the result means another clean needs a new scan first.
            _lastResult = null;
            StatusText = $"✓ {cleaned} éléments supprimés — {FileHelper.FormatSize(freed)} libérés";
        });

        IsCleaning = false;
    }
}
