/*
 * Runs a four-module health check: each ICleanModule is scanned in turn, its size and item count
 * shown on its CategoryResultVM row, and the total mapped to a score from 15 to 100. The
 * constructor builds Categories and _modules together, and the two are matched by index. ScanAsync
 * stores each module's ScanResult in _scanResults in that same order. CleanAllAsync reuses those
 * stored results rather than rescanning, so it acts only after ScanAsync; with no results its loop
 * does nothing. IsScanning and IsCleaning together gate CanScan and CanClean.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using LCleanerGUI.Core;
using LCleanerGUI.Modules;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// A display row for one module; setting Size also refreshes SizeText and BarWidth, which both
/// derive from it.
/// </summary>
public class CategoryResultVM : ViewModelBase
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";

    private long _size;
    public long Size
    {
        get => _size;
        set
        {
            Set(ref _size, value);
            OnPropertyChanged(nameof(SizeText));
            OnPropertyChanged(nameof(BarWidth));
        }
    }
    public string SizeText => FileHelper.FormatSize(_size);
    /// <summary>
    /// The bar gets 2.5 units per MiB, capped at 280: 50 MiB gives 125, and 112 MiB or more gives
    /// 280.
    /// </summary>
    public double BarWidth => Math.Min(280, _size / (1024.0 * 1024.0) * 2.5);

    private string _status = "En attente";
    public string Status { get => _status; set => Set(ref _status, value); }

    private bool _isScanning;
    public bool IsScanning { get => _isScanning; set => Set(ref _isScanning, value); }
}

public class HealthCheckViewModel : ViewModelBase
{
    private readonly List<ICleanModule> _modules;
    /// <summary>
    /// Filled in _modules order during a scan, so index i here belongs to _modules[i] and
    /// Categories[i].
    /// </summary>
    private List<ScanResult> _scanResults = new();

    private bool _isScanning;
    private bool _hasResults;
    private int _score = 100;
    private long _totalSize;
    private int _totalItems;
    private string _statusText = "Prêt à analyser";
    private int _scanProgressPercent;
    private string _currentScanLabel = "";
    private bool _isCleaning;
    private string _cleanResult = "";
    private bool _showCleanResult;

    public ObservableCollection<CategoryResultVM> Categories { get; } = new();

    /// <summary>
    /// Scanning and cleaning both block CanScan and CanClean, so either setter refreshes both.
    /// </summary>
    public bool IsScanning { get => _isScanning; set { Set(ref _isScanning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanClean)); } }
    public bool HasResults { get => _hasResults; set { Set(ref _hasResults, value); OnPropertyChanged(nameof(CanClean)); } }
    public int Score
    {
        get => _score;
        set { Set(ref _score, value); OnPropertyChanged(nameof(ScoreColor)); OnPropertyChanged(nameof(ScoreText)); OnPropertyChanged(nameof(ScoreSweep)); }
    }
    /// <summary>
    /// Three bands: 80 and up, 50 to 79, and below 50; a new brush is built on each read.
    /// </summary>
    public IBrush ScoreColor => Score >= 80 ? new SolidColorBrush(Color.Parse("#248a3d")) :
                                 Score >= 50 ? new SolidColorBrush(Color.Parse("#c25100")) :
                                               new SolidColorBrush(Color.Parse("#d70015"));
    public string ScoreText => Score >= 80 ? "Excellent" : Score >= 50 ? "Correct" : "Nettoyage requis";
    /// <summary>Angle de balayage pour un arc partiel.</summary>
    public double ScoreSweep => Score / 100.0 * 360.0;

    public long TotalSize { get => _totalSize; set { Set(ref _totalSize, value); OnPropertyChanged(nameof(TotalSizeText)); } }
    public string TotalSizeText => FileHelper.FormatSize(_totalSize);
    public int TotalItems { get => _totalItems; set => Set(ref _totalItems, value); }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public int ScanProgressPercent { get => _scanProgressPercent; set => Set(ref _scanProgressPercent, value); }
    public string CurrentScanLabel { get => _currentScanLabel; set => Set(ref _currentScanLabel, value); }
    public bool IsCleaning { get => _isCleaning; set { Set(ref _isCleaning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanClean)); } }
    public bool CanScan => !IsScanning && !IsCleaning;
    public bool CanClean => HasResults && !IsScanning && !IsCleaning;
    public string CleanResult { get => _cleanResult; set => Set(ref _cleanResult, value); }
    public bool ShowCleanResult { get => _showCleanResult; set => Set(ref _showCleanResult, value); }

    /// <summary>
    /// The order of this list fixes the order of the rows, the scan and the clean.
    /// </summary>
    public HealthCheckViewModel()
    {
        _modules = new List<ICleanModule>
        {
            new SystemCleaner(),
            new BrowserCleaner(),
            new PackageCleaner(),
            new PrivacyCleaner()
        };
        foreach (var m in _modules)
            Categories.Add(new CategoryResultVM { Name = m.Name, Icon = m.Icon, Status = "En attente" });
    }

    public async Task ScanAsync()
    {
        IsScanning = true;
        HasResults = false;
        ShowCleanResult = false;
        CleanResult = "";
        TotalSize = 0; TotalItems = 0;
        ScanProgressPercent = 0;
        _scanResults.Clear();
        // Every row returns to its waiting state so leftovers from a previous run do not show.
        foreach (var c in Categories) { c.Size = 0; c.Status = "En attente"; c.IsScanning = false; }

        for (int i = 0; i < _modules.Count; i++)
        {
            var module = _modules[i];
            // The row is taken by the same index, which holds only while Categories matches
            // _modules one to one.
            var cat = Categories[i];

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                cat.IsScanning = true;
                cat.Status = "Analyse...";
                CurrentScanLabel = "Analyse : " + module.Name;
                // The percentage counts finished modules: with four modules, the second shows 25
                // while running and 50 once done.
                ScanProgressPercent = (int)((double)i / _modules.Count * 100.0);
                StatusText = $"Analyse en cours... ({i + 1}/{_modules.Count})";
            });

            // Module messages are posted to the UI thread and overwrite StatusText, including the
            // step counter set above.
            var progress = new Progress<string>(msg => Dispatcher.UIThread.Post(() => StatusText = msg));
            var result = await Task.Run(() => module.ScanAsync(progress));
            _scanResults.Add(result);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                cat.Size = result.TotalSize;
                cat.Status = result.Count > 0 ? $"{result.Count} éléments" : "Propre ✓";
                cat.IsScanning = false;
                TotalSize += result.TotalSize;
                TotalItems += result.Count;
                ScanProgressPercent = (int)((double)(i + 1) / _modules.Count * 100.0);
            });
        }

        // Thresholds on the total: 0 gives 100, 5 MiB gives 90, 50 MiB gives 75, 300 MiB gives 55,
        // 800 MiB gives 35, and 1 GiB or more gives 15.
        Score = TotalSize == 0 ? 100 : TotalSize < 10 * 1048576L ? 90 : TotalSize < 100 * 1048576L ? 75 : TotalSize < 524288000L ? 55 : TotalSize < 1024L * 1048576L ? 35 : 15;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ScanProgressPercent = 100;
            CurrentScanLabel = "";
            StatusText = TotalSize > 0 ? "Analyse terminée — " + FileHelper.FormatSize(TotalSize) + " récupérables" : "Système propre ✓";
            // HasResults turns on only when something can be reclaimed, so CanClean stays off for
            // an empty result.
            HasResults = TotalSize > 0;
        });

        IsScanning = false;
    }

    public async Task CleanAllAsync()
    {
        IsCleaning = true;
        long freed = 0; int cleaned = 0;

        // Bounded by both lists, so without a prior scan the loop runs zero times.
        for (int i = 0; i < _modules.Count && i < _scanResults.Count; i++)
        {
            // Modules that found nothing are skipped and their rows keep the scan status.
            if (_scanResults[i].Items.Count == 0) continue;
            var cat = Categories[i];
            cat.Status = "Nettoyage...";
            cat.IsScanning = true;

            var (c, f) = await Task.Run(() => _modules[i].CleanAsync(_scanResults[i]));
            freed += f; cleaned += c;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                cat.Size = 0; cat.Status = "Nettoyé ✓"; cat.IsScanning = false;
            });
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Totals and score are reset outright rather than recomputed, and _scanResults is left
            // as it was.
            TotalSize = 0; TotalItems = 0; Score = 100; HasResults = false;
            CleanResult = $"✓  {cleaned} éléments supprimés — {FileHelper.FormatSize(freed)} libérés";
            ShowCleanResult = true; StatusText = "Nettoyage terminé";
        });

        IsCleaning = false;
    }
}
