using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

public class CustomCleanViewModel : ViewModelBase
{
    private string _activeTab = "windows";
    public string ActiveTab
    {
        get => _activeTab;
        set
        {
            // Dependent flags and the category list are refreshed only when the tab really
            // changes.
            if (Set(ref _activeTab, value))
            {
                OnPropertyChanged(nameof(TabWindowsActive));
                OnPropertyChanged(nameof(TabAppsActive));
                OnPropertyChanged(nameof(TabDevActive));
                UpdateActiveCategories();
            }
        }
    }

    public bool TabWindowsActive  => _activeTab == "windows";
    public bool TabAppsActive     => _activeTab == "applications";
    public bool TabDevActive      => _activeTab == "dev";

    private readonly List<CleanCheckCategory> _windowsCategories = [];
    private readonly List<CleanCheckCategory> _appsCategories = [];
    private readonly List<CleanCheckCategory> _devCategories = [];
    public ObservableCollection<CleanCheckCategory> ActiveCategories { get; } = [];

    // État des résultats
    public ObservableCollection<FoundFileVM> FoundFiles { get; } = [];
    
    private bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            // CanScan and CanClean are derived from this flag, so they are re-raised on every set.
            Set(ref _isScanning, value);
            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanClean));
        }
    }

    private bool _isCleaning;
    public bool IsCleaning
    {
        get => _isCleaning;
        set
        {
            // Same reason as IsScanning: both derived flags depend on this value.
            Set(ref _isCleaning, value);
            OnPropertyChanged(nameof(CanScan));
            OnPropertyChanged(nameof(CanClean));
        }
    }

    private int _scanProgressPercent;
    public int ScanProgressPercent { get => _scanProgressPercent; set => Set(ref _scanProgressPercent, value); }

    private string _currentScanLabel = "";
    public string CurrentScanLabel { get => _currentScanLabel; set => Set(ref _currentScanLabel, value); }

    private int _cleanProgressPercent;
    public int CleanProgressPercent { get => _cleanProgressPercent; set => Set(ref _cleanProgressPercent, value); }

    private string _cleanProgressLabel = "";
    public string CleanProgressLabel { get => _cleanProgressLabel; set => Set(ref _cleanProgressLabel, value); }

    private string _statusText = "Sélectionnez les catégories et cliquez sur Analyser";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private string _scanSummary = "";
    public string ScanSummary
    {
        get => _scanSummary;
        set
        {
            Set(ref _scanSummary, value);
            OnPropertyChanged(nameof(HasScanSummary));
        }
    }
    public bool HasScanSummary => !string.IsNullOrEmpty(_scanSummary);

    private long _totalSize;
    public long TotalSize
    {
        get => _totalSize;
        set
        {
            Set(ref _totalSize, value);
            OnPropertyChanged(nameof(TotalSizeText));
            // CanClean depends on the total size, so it is re-raised too.
            OnPropertyChanged(nameof(CanClean));
        }
    }
    public string TotalSizeText => FileHelper.FormatSize(_totalSize);

    public bool CanScan  => !IsScanning && !IsCleaning;
    /// <summary>
    /// Cleaning needs a non-zero total. A result made only of zero-size pseudo entries leaves the
    /// clean action disabled.
    /// </summary>
    public bool CanClean => !IsScanning && !IsCleaning && FoundFiles.Count > 0 && _totalSize > 0;

    // ── Construction ──────────────────────────────────────────────────────────

    public CustomCleanViewModel()
    {
        BuildCategories();
        UpdateActiveCategories();
    }

    private void BuildCategories()
    {
        // WINDOWS ─────────────────────────────────────────────
        var ie = new CleanCheckCategory { Name = "Internet Explorer / Edge Hérité", Icon = "🌐" };
        ie.Items.Add(new CleanCheckItem { Label = "Fichiers temporaires",   Key = "win_ie_cache" });
        // Cookies, history and similar items that erase user data start unchecked.
        ie.Items.Add(new CleanCheckItem { Label = "Cookies",               Key = "win_ie_cookies" , IsChecked = false});
        ie.Items.Add(new CleanCheckItem { Label = "Historique",            Key = "win_ie_history" , IsChecked = false});
        ie.Items.Add(new CleanCheckItem { Label = "URLs récentes",         Key = "win_ie_urls" , IsChecked = false});

        var explorer = new CleanCheckCategory { Name = "Windows Explorateur", Icon = "📁" };
        explorer.Items.Add(new CleanCheckItem { Label = "Documents récents",   Key = "win_recent_docs" });
        explorer.Items.Add(new CleanCheckItem { Label = "Cache miniatures",    Key = "win_thumbs" });
        explorer.Items.Add(new CleanCheckItem { Label = "Jump Lists auto",     Key = "win_jumplists" });
        explorer.Items.Add(new CleanCheckItem { Label = "Jump Lists perso",    Key = "win_jumplists_custom" });
        explorer.Items.Add(new CleanCheckItem { Label = "MRU Exécuter",        Key = "win_run_mru", IsChecked = false });

        var sys = new CleanCheckCategory { Name = "Système", Icon = "⚙️" };
        sys.Items.Add(new CleanCheckItem { Label = "Vider corbeille",      Key = "win_recycle" });
        sys.Items.Add(new CleanCheckItem { Label = "Fichiers temporaires", Key = "win_temp" });
        sys.Items.Add(new CleanCheckItem { Label = "Presse-papier",        Key = "win_clipboard" });
        sys.Items.Add(new CleanCheckItem { Label = "Dumps mémoire",        Key = "sys_minidump" });
        sys.Items.Add(new CleanCheckItem { Label = "Rapports d'erreurs",   Key = "win_errreports" });
        sys.Items.Add(new CleanCheckItem { Label = "Journaux Windows",     Key = "sys_logs" });
        sys.Items.Add(new CleanCheckItem { Label = "Cache Windows Update", Key = "sys_winupd" });
        sys.Items.Add(new CleanCheckItem { Label = "Prefetch",             Key = "win_prefetch", IsChecked = false });
        sys.Items.Add(new CleanCheckItem { Label = "Journaux d'événements",Key = "win_evtlogs", IsChecked = false });

        _windowsCategories.AddRange(new[] { ie, explorer, sys });

        // APPLICATIONS ────────────────────────────────────────
        var ff = new CleanCheckCategory { Name = "Firefox", Icon = "🦊" };
        ff.Items.Add(new CleanCheckItem { Label = "Cache",           Key = "ff_cache" });
        ff.Items.Add(new CleanCheckItem { Label = "Cookies",         Key = "ff_cookies" , IsChecked = false});
        ff.Items.Add(new CleanCheckItem { Label = "Historique",     Key = "ff_history" , IsChecked = false});
        ff.Items.Add(new CleanCheckItem { Label = "Session backup",  Key = "ff_session" });
        ff.Items.Add(new CleanCheckItem { Label = "Storage temporaire", Key = "ff_storage" });

        var chrome = new CleanCheckCategory { Name = "Google Chrome", Icon = "🔵" };
        chrome.Items.Add(new CleanCheckItem { Label = "Cache",          Key = "chrome_cache" });
        chrome.Items.Add(new CleanCheckItem { Label = "Cookies",        Key = "chrome_cookies" , IsChecked = false});
        chrome.Items.Add(new CleanCheckItem { Label = "Historique",    Key = "chrome_history" , IsChecked = false});
        chrome.Items.Add(new CleanCheckItem { Label = "Cache JS",       Key = "chrome_js" });
        chrome.Items.Add(new CleanCheckItem { Label = "Cache GPU",       Key = "chrome_gpu" });

        var edge = new CleanCheckCategory { Name = "Microsoft Edge", Icon = "🔷" };
        edge.Items.Add(new CleanCheckItem { Label = "Cache",        Key = "edge_cache" });
        edge.Items.Add(new CleanCheckItem { Label = "Cookies",      Key = "edge_cookies" , IsChecked = false});
        edge.Items.Add(new CleanCheckItem { Label = "Cache JS",     Key = "edge_js" });

        var brave = new CleanCheckCategory { Name = "Brave", Icon = "🦁" };
        brave.Items.Add(new CleanCheckItem { Label = "Cache",       Key = "brave_cache" });
        brave.Items.Add(new CleanCheckItem { Label = "Cache JS",    Key = "brave_js" });

        var opera = new CleanCheckCategory { Name = "Opera", Icon = "🔴" };
        opera.Items.Add(new CleanCheckItem { Label = "Cache",       Key = "opera_cache" });

        var others = new CleanCheckCategory { Name = "Applications", Icon = "📦" };
        others.Items.Add(new CleanCheckItem { Label = "Office Cache",  Key = "ms_office_cache" });
        others.Items.Add(new CleanCheckItem { Label = "Teams",         Key = "teams_cache" });
        others.Items.Add(new CleanCheckItem { Label = "Discord",       Key = "discord_cache" });
        others.Items.Add(new CleanCheckItem { Label = "Spotify",       Key = "spotify_cache" });
        others.Items.Add(new CleanCheckItem { Label = "Adobe",         Key = "adobe_cache" });
        others.Items.Add(new CleanCheckItem { Label = "Zoom logs",     Key = "zoom_logs" });
        others.Items.Add(new CleanCheckItem { Label = "Slack",         Key = "slack_cache" });
        others.Items.Add(new CleanCheckItem { Label = "WhatsApp",      Key = "whatsapp_cache" });

        _appsCategories.AddRange(new[] { ff, chrome, edge, brave, opera, others });

        // DEV ─────────────────────────────────────────────────
        var pkg = new CleanCheckCategory { Name = "Gestionnaires de paquets", Icon = "📦" };
        pkg.Items.Add(new CleanCheckItem { Label = "npm",           Key = "dev_npm" });
        pkg.Items.Add(new CleanCheckItem { Label = "Yarn",          Key = "dev_yarn" });
        pkg.Items.Add(new CleanCheckItem { Label = "pnpm",          Key = "dev_pnpm" });
        pkg.Items.Add(new CleanCheckItem { Label = "pip",           Key = "dev_pip" });
        pkg.Items.Add(new CleanCheckItem { Label = "Cargo",         Key = "dev_cargo" });
        pkg.Items.Add(new CleanCheckItem { Label = "NuGet",         Key = "dev_nuget" });
        pkg.Items.Add(new CleanCheckItem { Label = "Go modules",    Key = "dev_go" });
        pkg.Items.Add(new CleanCheckItem { Label = "Composer PHP",  Key = "dev_composer" });

        var build = new CleanCheckCategory { Name = "Artefacts de build", Icon = "🔨" };
        build.Items.Add(new CleanCheckItem { Label = ".NET bin/obj",  Key = "dev_dotnet_obj", IsChecked = false });
        build.Items.Add(new CleanCheckItem { Label = "Gradle",      Key = "dev_gradle" });
        build.Items.Add(new CleanCheckItem { Label = "Maven",       Key = "dev_maven" });

        var ide = new CleanCheckCategory { Name = "IDEs & Éditeurs", Icon = "💻" };
        ide.Items.Add(new CleanCheckItem { Label = "Visual Studio",     Key = "vs_cache" });
        ide.Items.Add(new CleanCheckItem { Label = "JetBrains",         Key = "jetbrains_cache" });
        ide.Items.Add(new CleanCheckItem { Label = "VS Code workspace", Key = "vscode_storage" });
        ide.Items.Add(new CleanCheckItem { Label = "VS Code logs",      Key = "vscode_logs" });

        _devCategories.AddRange(new[] { pkg, build, ide });
    }

    private void UpdateActiveCategories()
    {
        // The same category objects are reused when switching tabs, so check states survive moving
        // between tabs.
        ActiveCategories.Clear();
        var source = _activeTab switch
        {
            "windows"     => _windowsCategories,
            "applications"=> _appsCategories,
            "dev"         => _devCategories,
            _             => _windowsCategories
        };
        foreach (var cat in source)
            ActiveCategories.Add(cat);
    }

    // ── Scan ──────────────────────────────────────────────────────────────────

    public async Task ScanAsync()
    {
        IsScanning = true;
        FoundFiles.Clear();
        TotalSize = 0;
        ScanSummary = "";
        StatusText = "Analyse en cours...";
        ScanProgressPercent = 0;
        CurrentScanLabel = "Initialisation...";

        // The selection is taken from all three tabs, not only the visible one. Items ticked on a
        // hidden tab are still scanned.
        var selectedKeys = _windowsCategories.Concat(_appsCategories).Concat(_devCategories)
            .SelectMany(c => c.Items)
            .Where(i => i.IsChecked)
            .Select(i => i.Key)
            .ToHashSet();

        var sw = Stopwatch.StartNew();
        // Scanning and de-duplication run on a thread-pool thread. Progress updates are posted
        // back, because the bound properties must change on the UI thread.
        List<FoundFileVM> results = await Task.Run(
            () => Deduplicate(ScanSelected(selectedKeys, (label, pct) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    CurrentScanLabel = label;
                    ScanProgressPercent = pct;
                });
            })));
        sw.Stop();
        double elapsed = sw.Elapsed.TotalSeconds;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Results are listed largest first.
            foreach (var r in results.OrderByDescending(x => x.Size))
                FoundFiles.Add(r);
            // The total is summed after de-duplication, so shared folders are counted once.
            TotalSize = results.Sum(f => f.Size);
            ScanProgressPercent = 100;
            CurrentScanLabel = "";
            if (FoundFiles.Count > 0)
            {
                StatusText = $"{FoundFiles.Count} élément{(FoundFiles.Count > 1 ? "s" : "")} trouvé{(FoundFiles.Count > 1 ? "s" : "")} — {TotalSizeText}";
                ScanSummary = $"Analyse complète : {elapsed:F3} sec.  —  {TotalSizeText} à supprimer (taille approximative)";
            }
            else
            {
                StatusText = "Aucun fichier à nettoyer";
                ScanSummary = "Analyse complète : rien à nettoyer";
            }
        });

        IsScanning = false;
    }

    /// <summary>Supprime les doublons (même chemin réel). Les pseudo-chemins ("__...__") sont gardés tels quels.</summary>
    private static List<FoundFileVM> Deduplicate(List<FoundFileVM> list)
    {
        // Paths are compared ignoring case, matching Windows file-system semantics.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dedup = new List<FoundFileVM>(list.Count);
        foreach (var f in list)
        {
            var key = f.ActualPath;
            // Pseudo-paths starting with "__" are compared as literal strings. Real paths are
            // normalized first, so that case, relative segments and a trailing separator don't
            // hide duplicates: "C:\X\Temp\" and "c:\x\temp" collapse to one entry.
            if (!string.IsNullOrEmpty(key) && !key.StartsWith("__"))
            {
                try { key = Path.GetFullPath(key).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
                catch { /* garde le chemin brut */ }
            }
            // The first occurrence in scan order wins. A later entry for the same folder under
            // another label is dropped, so its size is never counted twice.
            if (seen.Add(key))
                dedup.Add(f);
        }
        return dedup;
    }

    /// <summary>
    /// Each key only produces rows if it is in the selected set. The progress callback may be null.
    /// </summary>
    private List<FoundFileVM> ScanSelected(HashSet<string> keys, Action<string, int>? reportProgress = null)
    {
        var list = new List<FoundFileVM>();

        var localApp  = FileHelper.LocalAppData();
        var roamApp   = FileHelper.RoamingAppData();
        var winDir    = FileHelper.WinDir();
        var temp      = Path.GetTempPath();
        var home      = FileHelper.HomeDir();

        // Each selected key gets one progress step, plus one spare, so the scan's own percentage
        // stays below 95 until the end. The final value is set to 100 on the UI thread once
        // results arrive. With 4 keys, the third step reports 3/5 × 95 = 57.
        int stepIdx = 0, totalSteps = keys.Count + 1;

        // ── Windows ───────────────────────────────────────────────
        Collect(Path.Combine(localApp, "Microsoft", "Windows", "INetCache"),  "Windows","🌐","IE/Edge hérité — Fichiers temporaires","win_ie_cache");
        Collect(Path.Combine(localApp, "Microsoft", "Windows", "INetCookies"),"Windows","🌐","IE/Edge hérité — Cookies",            "win_ie_cookies");
        // These keys have no scan step here, but they still bump the counter so later percentages
        // account for them.
        if (keys.Contains("win_ie_history")) stepIdx++;
        if (keys.Contains("win_ie_urls"))    stepIdx++;
        if (keys.Contains("win_run_mru"))    stepIdx++;
        // Only the top level of Recent is counted, so its subfolders, such as the Jump List
        // folders, are not measured twice here.
        Collect(Path.Combine(roamApp, "Microsoft", "Windows", "Recent"),       "Windows","📁","Explorateur — Documents récents",    "win_recent_docs", false);
        if (keys.Contains("win_thumbs"))
        {
            stepIdx++;
            int pct = (int)((double)stepIdx / totalSteps * 95);
            reportProgress?.Invoke("Analyse : Cache miniatures", pct);
            var expl = Path.Combine(localApp, "Microsoft", "Windows", "Explorer");
            if (Directory.Exists(expl))
            {
                long size = 0; int count = 0;
                // Only *.db files directly inside the Explorer folder are counted (non-recursive).
                // Other files there are not part of this entry, so its path names the pattern.
                try { foreach (var f in FileHelper.SafeFiles(expl, false, "*.db")) { try { size += new FileInfo(f).Length; count++; } catch { } } } catch { }
                if (count > 0)
                    list.Add(new FoundFileVM { Category="Windows", CategoryIcon="📁", Description="Explorateur — Cache miniatures", Path=expl, ActualPath=Path.Combine(expl, "*.db"), Size=size, SizeText=FileHelper.FormatSize(size), FileCount=count, FileCountText=$"{count} fich." });
            }
        }
        Collect(Path.Combine(roamApp, "Microsoft", "Windows", "Recent", "AutomaticDestinations"), "Windows","📁","Explorateur — Jump Lists auto", "win_jumplists");
        Collect(Path.Combine(roamApp, "Microsoft", "Windows", "Recent", "CustomDestinations"),    "Windows","📁","Explorateur — Jump Lists perso","win_jumplists_custom");
        if (keys.Contains("win_recycle"))
        {
            stepIdx++;
            int pct = (int)((double)stepIdx / totalSteps * 95);
            reportProgress?.Invoke("Analyse : Corbeille", pct);
            // The recycle bin is looked for at the root of the Windows drive. It falls back to C:\
            // when no root can be derived from the Windows directory.
            var recycle = Path.Combine(Path.GetPathRoot(winDir) ?? @"C:\", "$Recycle.Bin");
            if (Directory.Exists(recycle))
            {
                long size = 0; int count = 0;
                // The recycle bin is scanned recursively, because it holds one subfolder per user.
                try { foreach (var f in FileHelper.SafeFiles(recycle, true, "*")) { try { size += new FileInfo(f).Length; count++; } catch { } } } catch { }
                if (count > 0)
                    list.Add(new FoundFileVM { Category="Windows", CategoryIcon="⚙️", Description="Système — Corbeille", Path=recycle, ActualPath=recycle, Size=size, SizeText=FileHelper.FormatSize(size), FileCount=count, FileCountText=$"{count} fich." });
            }
        }
        Collect(temp,                                  "Windows","⚙️","Système — Fichiers temporaires",       "win_temp");
        Collect(Path.Combine(localApp,"Temp"),          "Windows","⚙️","Système — Fichiers temporaires (Local)","win_temp");
        // The clipboard has no files, so it is added as a zero-size entry with a "__clipboard__"
        // marker. It is recognised by that marker when cleaning.
        if (keys.Contains("win_clipboard")) { stepIdx++; list.Add(new FoundFileVM { Category="Windows", CategoryIcon="⚙️", Description="Système — Presse-papier (Clipboard)", Path="(presse-papier système)", ActualPath="__clipboard__", Size=0, SizeText="—", FileCount=0, FileCountText="—" }); }
        Collect(Path.Combine(winDir, "Minidump"),        "Windows","⚙️","Système — Dumps mémoire (Minidumps)",  "sys_minidump");
        Collect(Path.Combine(localApp, "Microsoft", "Windows", "WER"), "Windows","⚙️","Système — Rapports d'erreurs", "win_errreports");
        Collect(Path.Combine(roamApp,  "Microsoft", "Windows", "WER"), "Windows","⚙️","Système — Rapports d'erreurs (Roaming)","win_errreports");
        Collect(Path.Combine(winDir, "Logs"),            "Windows","⚙️","Système — Journaux Windows",           "sys_logs");
        Collect(Path.Combine(winDir, "SoftwareDistribution", "Download"), "Windows","⚙️","Système — Cache Windows Update","sys_winupd");
        Collect(Path.Combine(winDir, "Prefetch"),        "Windows","⚙️","Système — Prefetch",                   "win_prefetch");
        // Event logs get the same zero-size marker treatment, keyed "__evtlogs__".
        if (keys.Contains("win_evtlogs")) { stepIdx++; list.Add(new FoundFileVM { Category="Windows", CategoryIcon="⚙️", Description="Système — Journaux d'événements Windows", Path="(wevtutil cl)", ActualPath="__evtlogs__", Size=0, SizeText="—", FileCount=0, FileCountText="à nettoyer" }); }

        // ── Applications: Firefox profiles ───────────────────────
        var roamingProfiles = Path.Combine(roamApp,  "Mozilla", "Firefox", "Profiles");
        var localProfiles   = Path.Combine(localApp, "Mozilla", "Firefox", "Profiles");
        // Firefox profiles can live under both Roaming and Local. Each existing root is walked,
        // and every profile folder is scanned separately.
        foreach (var profilesDir in new[] { roamingProfiles, localProfiles })
        {
            if (!Directory.Exists(profilesDir)) continue;
            foreach (var profile in Directory.GetDirectories(profilesDir))
            {
                Collect(Path.Combine(profile, "cache2"),              "Applications","🦊","Firefox — Cache",          "ff_cache");
                Collect(Path.Combine(profile, "sessionstore-backups"),"Applications","🦊","Firefox — Session backup",  "ff_session");
                Collect(Path.Combine(profile, "storage", "temporary"),"Applications","🦊","Firefox — Storage temporaire","ff_storage");
                CollectFile(Path.Combine(profile, "cookies.sqlite"),  "Applications","🦊","Firefox — Cookies",       "ff_cookies");
                CollectFile(Path.Combine(profile, "places.sqlite"),   "Applications","🦊","Firefox — Historique",    "ff_history");
            }
        }

        // ── Chrome ────────────────────────────────────────────────
        var chromeBase = Path.Combine(localApp, "Google", "Chrome", "User Data", "Default");
        Collect(Path.Combine(chromeBase, "Cache"),         "Applications","🔵","Google Chrome — Cache",   "chrome_cache");
        Collect(Path.Combine(chromeBase, "Code Cache"),    "Applications","🔵","Google Chrome — Cache JS","chrome_js");
        Collect(Path.Combine(chromeBase, "GPUCache"),      "Applications","🔵","Google Chrome — Cache GPU","chrome_gpu");
        CollectFile(Path.Combine(chromeBase, "Cookies"),   "Applications","🔵","Google Chrome — Cookies",  "chrome_cookies");
        CollectFile(Path.Combine(chromeBase, "History"),   "Applications","🔵","Google Chrome — Historique","chrome_history");

        // ── Edge ──────────────────────────────────────────────────
        var edgeBase = Path.Combine(localApp, "Microsoft", "Edge", "User Data", "Default");
        Collect(Path.Combine(edgeBase, "Cache"),         "Applications","🔷","Microsoft Edge — Cache",   "edge_cache");
        Collect(Path.Combine(edgeBase, "Code Cache"),    "Applications","🔷","Microsoft Edge — Cache JS","edge_js");
        CollectFile(Path.Combine(edgeBase, "Cookies"),   "Applications","🔷","Microsoft Edge — Cookies", "edge_cookies");

        // ── Brave ─────────────────────────────────────────────────
        var braveBase = Path.Combine(localApp, "BraveSoftware", "Brave-Browser", "User Data", "Default");
        Collect(Path.Combine(braveBase, "Cache"),        "Applications","🦁","Brave — Cache",            "brave_cache");
        Collect(Path.Combine(braveBase, "Code Cache"),   "Applications","🦁","Brave — Cache JS",         "brave_js");

        // ── Opera ─────────────────────────────────────────────────
        Collect(Path.Combine(roamApp, "Opera Software", "Opera Stable", "Cache"),"Applications","🔴","Opera — Cache", "opera_cache");

        // ── Office / Teams / Discord / etc. ───────────────────────
        var msOffice = Path.Combine(localApp, "Microsoft", "Office", "16.0", "OfficeFileCache");
        Collect(msOffice,                                "Applications","📦","Office — Cache fichiers",  "ms_office_cache");
        Collect(Path.Combine(roamApp, "Microsoft", "Teams", "Cache"),          "Applications","📦","Teams — Cache",          "teams_cache");
        Collect(Path.Combine(roamApp, "Microsoft", "Teams", "blob_storage"),"Applications","📦","Teams — Blob storage",   "teams_cache");
        Collect(Path.Combine(roamApp, "discord", "Cache"),                     "Applications","📦","Discord — Cache",        "discord_cache");
        Collect(Path.Combine(roamApp, "discord", "Code Cache"),                "Applications","📦","Discord — Code Cache",   "discord_cache");
        Collect(Path.Combine(localApp, "Spotify", "Data"),                     "Applications","📦","Spotify — Cache",        "spotify_cache");
        Collect(Path.Combine(localApp, "Adobe", "Common", "Media Cache"),      "Applications","📦","Adobe — Media Cache",    "adobe_cache");
        Collect(Path.Combine(roamApp, "Zoom", "Logs"),                         "Applications","📦","Zoom — Logs",             "zoom_logs");
        Collect(Path.Combine(localApp, "slack", "Cache"),                      "Applications","📦","Slack — Cache",           "slack_cache");
        Collect(Path.Combine(roamApp, "WhatsApp", "Cache"),                    "Applications","📦","WhatsApp — Cache",        "whatsapp_cache");

        // ── Dev ───────────────────────────────────────────────────
        Collect(Path.Combine(roamApp,  "Roaming", "npm-cache"),                "Dev","📦","npm — Cache",           "dev_npm");
        Collect(Path.Combine(home, "AppData", "Roaming", "npm-cache"),         "Dev","📦","npm — Cache",           "dev_npm");
        Collect(Path.Combine(localApp, "Yarn", "Berry", "cache"),              "Dev","📦","Yarn — Cache",          "dev_yarn");
        Collect(Path.Combine(localApp, "Yarn", "cache"),                       "Dev","📦","Yarn — Cache (classique)", "dev_yarn");
        Collect(Path.Combine(localApp, "pnpm", "store"),                       "Dev","📦","pnpm — Store",          "dev_pnpm");
        Collect(Path.Combine(localApp, "pip", "cache"),                        "Dev","📦","pip — Cache",           "dev_pip");
        Collect(Path.Combine(home, ".cargo", "registry", "cache"),             "Dev","📦","Cargo — Registry cache","dev_cargo");
        Collect(Path.Combine(home, ".cargo", "git"),                           "Dev","📦","Cargo — Git cache",     "dev_cargo");
        Collect(Path.Combine(localApp, "NuGet", "v3-cache"),                   "Dev","📦","NuGet — Cache v3",      "dev_nuget");
        Collect(Path.Combine(home, "go", "pkg", "mod", "cache"),               "Dev","📦","Go — Module cache",     "dev_go");
        Collect(Path.Combine(roamApp,  "Composer", "cache"),                   "Dev","📦","Composer PHP — Cache",  "dev_composer");
        Collect(Path.Combine(home, ".gradle", "caches"),                       "Dev","🔨","Gradle — Caches",       "dev_gradle");
        Collect(Path.Combine(home, ".m2", "repository"),                       "Dev","🔨","Maven — Repository",    "dev_maven");
        // Same as above: this key has no scan here, so it only advances the step counter.
        if (keys.Contains("dev_dotnet_obj")) { stepIdx++; }
        Collect(Path.Combine(localApp, "Microsoft", "VisualStudio"),           "Dev","💻","Visual Studio — Cache", "vs_cache");
        Collect(Path.Combine(localApp, "JetBrains"),                           "Dev","💻","JetBrains — Cache",     "jetbrains_cache");
        Collect(Path.Combine(roamApp,  "Code", "User", "workspaceStorage"),    "Dev","💻","VS Code — Workspace storage", "vscode_storage");
        Collect(Path.Combine(roamApp,  "Roaming", "Code", "logs"),             "Dev","💻","VS Code — Logs",        "vscode_logs");
        Collect(Path.Combine(home, "AppData", "Roaming", "Code", "logs"),      "Dev","💻","VS Code — Logs",        "vscode_logs");

        return list;

        // ── Local helpers ──────────────────────────────────────────────────────
        void Collect(string path, string category, string icon, string desc, string key, bool recursive = true)
        {
            if (!keys.Contains(key)) return;
            // The step counter advances before the folder existence check, so missing folders
            // still move the progress bar. Keys handled by several Collect calls, such as
            // win_temp, or Firefox keys repeated per profile, advance it once per call; the step
            // shown stops at the key count, so the percentage stays below 95.
            int pct = (int)((double)Math.Min(++stepIdx, totalSteps - 1) / totalSteps * 95);
            reportProgress?.Invoke("Analyse : " + desc, pct);
            // A relative path comes from an empty base, such as the Windows folder off Windows: it
            // names nothing, not a folder under the working directory.
            if (!Path.IsPathRooted(path) || !Directory.Exists(path)) return;
            long size = 0; int count = 0;
            try
            {
                foreach (var f in FileHelper.SafeFiles(path, recursive))
                {
                    try { size += new FileInfo(f).Length; count++; } catch { }
                }
            }
            catch { }
            // Empty or unreadable folders add no row. Files whose length cannot be read are left
            // out of both the size and the count.
            if (count > 0)
                list.Add(new FoundFileVM
                {
                    Category     = category,
                    CategoryIcon = icon,
                    Description  = desc,
                    Path         = path.Length > 65 ? "…" + path[^62..] : path,
                    ActualPath   = path,
                    Size         = size,
                    SizeText     = FileHelper.FormatSize(size),
                    FileCount    = count,
                    FileCountText= count > 999 ? $"{count / 1000}K+ fich." : $"{count} fich."
                });
        }

        void CollectFile(string filePath, string category, string icon, string desc, string key)
        {
            if (!keys.Contains(key)) return;
            // Single-file entries do not advance the step counter. A missing file adds no row.
            if (!File.Exists(filePath)) return;
            try
            {
                var fi = new FileInfo(filePath);
                list.Add(new FoundFileVM
                {
                    Category     = category,
                    CategoryIcon = icon,
                    Description  = desc,
                    Path         = filePath.Length > 65 ? "…" + filePath[^62..] : filePath,
                    ActualPath   = filePath,
                    Size         = fi.Length,
                    SizeText     = FileHelper.FormatSize(fi.Length),
                    FileCount    = 1,
                    FileCountText= "1 fich."
                });
            }
            catch { }
        }
    }

    // ── Clean ──────────────────────────────────────────────────────────────────

    public async Task CleanAsync()
    {
        IsCleaning = true;
        CleanProgressPercent = 0;
        CleanProgressLabel = "Préparation...";
        StatusText = "Nettoyage en cours...";

        // Only rows still marked Selected are cleaned. Unticked rows remain on disk.
        var toClean = FoundFiles.Where(f => f.Selected).ToList();
        // The minimum of 1 avoids dividing by zero when nothing is selected.
        var total = Math.Max(toClean.Count, 1);
        long freed = 0;
        int cleaned = 0, files = 0, done = 0;

        await Task.Run(async () =>
        {
            foreach (var item in toClean)
            {
                // ActualPath takes priority. Path is only a fallback, and it may be the shortened
                // display form.
                var path = string.IsNullOrEmpty(item.ActualPath) ? item.Path : item.ActualPath;

                // The counter advances before any skip, so pseudo entries and skipped paths still
                // move the progress bar.
                var pct = (int)((double)(++done) / total * 100);
                // Long descriptions are cut to 57 characters plus "…", about 58 shown in all.
                var label = item.Description.Length > 60
                    ? item.Description[..57] + "…"
                    : item.Description;
                Dispatcher.UIThread.Post(() =>
                {
                    CleanProgressPercent = pct;
                    CleanProgressLabel   = label;
                });

                // Pseudo-paths hold no files: the main window's clipboard is emptied, and on Windows
                // every event log is cleared with wevtutil cl.
                if (path == "__clipboard__") { await Dispatcher.UIThread.InvokeAsync(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard?.ClearAsync() ?? Task.CompletedTask); continue; }
                if (path == "__evtlogs__") { FileHelper.RunPS("wevtutil el | ForEach-Object { wevtutil cl $_ }", 120000); continue; }
                // A path starting with '…' is a shortened display string, not a real location, so
                // it is never passed to deletion. This only happens when ActualPath was empty and
                // the code fell back to Path.
                if (string.IsNullOrEmpty(path) || path.StartsWith('…')) continue;

                // A "*.db" path names only the files of that pattern directly in its folder.
                var report = Path.GetFileName(path) != "*.db" ? FileHelper.DeleteMeasured(path)
                    : FileHelper.SafeFiles(Path.GetDirectoryName(path)!, false, "*.db").Select(FileHelper.DeleteMeasured)
                        .Aggregate(new DeleteReport(), (a, r) => new DeleteReport(a.Count + r.Count, a.Freed + r.Freed));
                // Only entries that actually deleted at least one file count as cleaned
                // categories. Freed space comes from the deletion report, not from the scan size.
                if (report.Count > 0)
                {
                    cleaned++; files += report.Count; freed += report.Freed;
                }
            }
        });

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The result list is emptied after cleaning, so a new scan is needed before cleaning
            // again.
            FoundFiles.Clear();
            TotalSize = 0;
            CleanProgressPercent = 100;
            CleanProgressLabel = "";
            var freedText = FileHelper.FormatSize(freed);
            StatusText = $"{cleaned} catégorie{(cleaned > 1 ? "s" : "")} nettoyée{(cleaned > 1 ? "s" : "")} — {files} fichiers, {freedText} libérés";
            ScanSummary = $"Nettoyage terminé — {files} fichiers supprimés, {freedText} réellement libérés";
        });

        IsCleaning = false;
    }
}
