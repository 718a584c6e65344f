using Avalonia.Headless.XUnit;
using LCleanerGUI.Core;
using LCleanerGUI.Modules;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class ModulesTests
{
    /// <summary>
    /// Scans, ticks only the items holding the "clean" files, cleans: exactly those go, the "keep"
    /// files (scanned, unticked) and the "never" files (not to be scanned at all) stay.
    /// </summary>
    static async Task ScanThenCleanSelected(ICleanModule module, string[] clean, string[] keep, string[] never)
    {
        static bool Covers(CleanItem i, string f) => f == i.Path || f.StartsWith(i.Path + "/");
        var scan = await module.ScanAsync();
        foreach (var f in clean.Concat(keep)) Assert.Single(scan.Items, i => Covers(i, f));
        foreach (var f in never) Assert.DoesNotContain(scan.Items, i => Covers(i, f));
        Assert.Equal(clean.Concat(keep).Sum(f => new FileInfo(f).Length), scan.TotalSize);

        foreach (var i in scan.Items) i.Selected = clean.Any(f => Covers(i, f));
        var expectedFreed = clean.Sum(f => new FileInfo(f).Length);
        var (count, freed) = await module.CleanAsync(scan);

        Assert.Equal((scan.Items.Count(i => i.Selected), expectedFreed), (count, freed));
        Assert.All(clean, f => Assert.False(File.Exists(f)));
        Assert.All(keep.Concat(never), f => Assert.True(File.Exists(f)));
    }

    [Fact]
    public async Task System_cleans_the_users_temp_entries_and_thumbnails_only()
    {
        using var t = new TempHome();
        var tmpFile = Path.Combine(t.Tmp, "a.tmp");
        File.WriteAllBytes(tmpFile, new byte[100]);
        var tmpDir = Path.Combine(t.Tmp, "build-1", "x.o");
        Directory.CreateDirectory(Path.GetDirectoryName(tmpDir)!);
        File.WriteAllBytes(tmpDir, new byte[200]);
        Directory.CreateDirectory(Path.Combine(t.Tmp, "empty-session"));
        var thumb = t.File(".cache/thumbnails/normal/t.png", 300);
        var never = new List<string> { t.File(".cache/other/keep.bin", 50) };
        // Another user's file in the shared temp folder: only root can make one.
        if (Environment.IsPrivilegedProcess)
        {
            var foreign = Path.Combine(t.Tmp, "other-user.tmp");
            File.WriteAllBytes(foreign, new byte[70]);
            System.Diagnostics.Process.Start("chown", new[] { "65534", foreign })!.WaitForExit();
            never.Add(foreign);
        }

        await ScanThenCleanSelected(new SystemCleaner(), [tmpFile, tmpDir], [thumb], [.. never]);
        Assert.True(Directory.Exists(Path.Combine(t.Tmp, "empty-session")));
    }

    [Fact]
    public async Task Browsers_clean_caches_but_never_cookies_or_history()
    {
        using var t = new TempHome();
        var chrome = t.File(".cache/google-chrome/Default/Cache/Cache_Data/data_1", 500);
        var ffCache = t.File(".cache/mozilla/firefox/abc.default/cache2/entries/E1", 120);
        var ffProfileCache = t.File(".mozilla/firefox/abc.default/cache2/entries/E2", 400);
        var brave = t.File(".cache/BraveSoftware/Brave-Browser/Default/Cache/x", 90);
        var cookies = t.File(".mozilla/firefox/abc.default/cookies.sqlite", 60);
        var history = t.File(".config/google-chrome/Default/History", 80);

        await ScanThenCleanSelected(new BrowserCleaner(), [chrome, ffProfileCache], [ffCache, brave], [cookies, history]);
    }

    [Fact]
    public async Task Packages_clean_download_caches_but_not_installed_packages()
    {
        using var t = new TempHome();
        var npm = t.File(".npm/_cacache/content-v2/sha512/ab", 100);
        var cargo = t.File(".cargo/registry/cache/index/crate.crate", 200);
        var nuget = t.File(".local/share/NuGet/http-cache/abc/list.dat", 300);
        var pip = t.File(".cache/pip/http/x", 150);
        var maven = t.File(".m2/repository/org/x.jar", 250);
        var nugetPackages = t.File(".nuget/packages/newtonsoft.json/13.0.1/lib.dll", 70);
        var cargoBin = t.File(".cargo/bin/cargo", 40);

        await ScanThenCleanSelected(new PackageCleaner(), [npm, nuget, maven], [cargo, pip], [nugetPackages, cargoBin]);
    }

    [Fact]
    public void Headless_run_without_id_cleans_system_browsers_packages_but_not_privacy_and_logs_the_run()
    {
        using var t = new TempHome();
        var files = new[]
        {
            Path.Combine(t.Tmp, "job.tmp"),
            t.File(".cache/chromium/Default/Cache/d", 300),
            t.File(".gradle/caches/modules-2/a.jar", 500)
        };
        File.WriteAllBytes(files[0], new byte[100]);
        var history = t.File(".bash_history", 40);

        var (items, freed) = HeadlessClean.Run(null);

        Assert.Equal((3, 900L), (items, freed));
        Assert.All(files, f => Assert.False(File.Exists(f)));
        Assert.True(File.Exists(history));
        var run = Assert.Single(ScheduleStore.Runs());
        Assert.Equal(("", "Nettoyage automatique", 3, 900L, false), (run.Profile, run.Name, run.Items, run.Freed, run.Manual));
    }

    [Fact]
    public void Headless_run_of_a_saved_schedule_cleans_its_scope_only()
    {
        using var t = new TempHome();
        var history = t.File(".bash_history", 40);
        var cache = t.File(".cache/pip/wheels/w.whl", 200);
        ScheduleStore.Save(new CleanSchedule { Id = "s1", Name = "Traces", Scope = CleanScope.Privacy });

        var (items, _) = HeadlessClean.Run("s1", manual: true);

        Assert.Equal(1, items);
        Assert.False(File.Exists(history));
        Assert.True(File.Exists(cache));
        var run = Assert.Single(ScheduleStore.Runs());
        Assert.Equal(("s1", "Traces", true), (run.Profile, run.Name, run.Manual));
    }

    [Fact]
    public void Run_history_goes_to_the_chosen_log_folder_newest_first_and_capped()
    {
        using var t = new TempHome();
        var logs = Path.Combine(t.Root, "logs");
        new AppSettings { LogFolder = logs }.Save();
        var start = new DateTime(2025, 1, 1);
        // Appended out of order: the history is sorted by date, not by arrival.
        for (int i = ScheduleStore.MaxRuns + 4; i >= 0; i--)
            ScheduleStore.AppendRun(new CleanRun { At = start.AddHours(i), Name = $"r{i}" });

        var runs = ScheduleStore.Runs();
        Assert.True(File.Exists(Path.Combine(logs, "runs.json")));
        Assert.False(File.Exists(Path.Combine(AppSettings.DataDir, "runs.json")));
        Assert.Equal(ScheduleStore.MaxRuns, runs.Count);
        Assert.Equal($"r{ScheduleStore.MaxRuns + 4}", runs[0].Name);
        Assert.Equal("r5", runs[^1].Name);
    }

    [AvaloniaFact]
    public async Task Custom_clean_windows_folder_rows_find_nothing_off_windows_even_beside_a_Logs_folder()
    {
        using var t = new TempHome();
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = t.Root;
        try
        {
            var files = new[] { "Logs", "Minidump", "SoftwareDistribution/Download", "Prefetch" }.Select(d => Path.Combine(t.Root, d, "f.log")).ToList();
            foreach (var f in files) { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllBytes(f, new byte[10]); }
            var vm = new CustomCleanViewModel();
            foreach (var i in vm.ActiveCategories.SelectMany(c => c.Items)) i.IsChecked = true;

            await vm.ScanAsync();
            Assert.DoesNotContain(vm.FoundFiles, f => f.Description is "Système — Journaux Windows" or "Système — Dumps mémoire (Minidumps)" or "Système — Cache Windows Update" or "Système — Prefetch");
            await vm.CleanAsync();
            Assert.All(files, f => Assert.True(File.Exists(f)));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }
}
