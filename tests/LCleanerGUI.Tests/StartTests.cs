using System.Diagnostics;
using LCleanerGUI.Core;

namespace LCleanerGUI.Tests;

/// <summary>The program's starts as a user (or the Windows scheduler) runs them: a process of their own.</summary>
public class StartTests
{
    [Fact]
    public void Shots_write_a_png_per_page_and_log_each_ok()
    {
        using var t = new TempHome();
        var outDir = Path.Combine(t.Root, "shots");
        // About six seconds per page by design (ShotRenderer lets each settle).
        var (code, _, stderr) = Start(t, TimeSpan.FromMinutes(5), "--shots", outDir);

        Assert.True(code == 0, stderr);
        Assert.True(File.Exists(Path.Combine(outDir, "done.txt")));
        var pages = new[] { "dashboard", "health", "custom", "privacy", "sysinfo", "optimizer", "scheduler", "updater",
            "partition", "backup", "recovery", "diskimage", "sync", "repair", "options", "app" };
        Assert.Equal(pages.Select(n => n + "=OK"), File.ReadAllLines(Path.Combine(outDir, "log.txt")));
        foreach (var n in pages)
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(outDir, n + ".png"))[..4]);
    }

    [Fact]
    public void Clean_start_cleans_without_a_window_records_the_run_and_prints_its_totals()
    {
        using var t = new TempHome();
        var thumb = t.File(".cache/thumbnails/normal/a.png", 3000);
        var (code, stdout, stderr) = Start(t, TimeSpan.FromMinutes(2), "--clean");

        Assert.True(code == 0, stderr);
        Assert.False(File.Exists(thumb));
        var run = Assert.Single(ScheduleStore.Runs());
        // The temp folder also holds the updater's log, written by the program as it starts.
        Assert.Equal(("", false), (run.Profile, run.Manual));
        Assert.True(run.Freed >= 3000);
        Assert.Equal($"Nettoyage terminé : {run.Items} éléments supprimés, {FileHelper.FormatSize(run.Freed)} libérés.", stdout.Trim());
    }

    /// <summary>Runs the built program with HOME, TMPDIR and its working folder in the test's folder.</summary>
    static (int Code, string Stdout, string Stderr) Start(TempHome t, TimeSpan limit, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = t.Root,
        };
        psi.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = t.Home;
        psi.Environment["TMPDIR"] = t.Tmp + "/";
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(limit))
        {
            p.Kill(true);
            Assert.Fail($"{string.Join(' ', args)} did not finish in {limit}");
        }
        return (p.ExitCode, stdout.Result, stderr.Result);
    }
}
