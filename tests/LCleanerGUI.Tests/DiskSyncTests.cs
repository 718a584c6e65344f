using Avalonia.Headless.XUnit;
using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class SyncTests
{
    static void Write(string root, string rel, string text, DateTime utc)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, utc);
    }

    [AvaloniaFact]
    public async Task RunAsync_copies_new_and_changed_files_leaves_unchanged_ones_and_mirror_deletes_extras()
    {
        using var t = new TempHome();
        string src = Path.Combine(t.Root, "src"), dst = Path.Combine(t.Root, "dst");
        var when = DateTime.UtcNow.AddHours(-3);
        Write(src, "same.txt", "aaaa", when); Write(dst, "same.txt", "bbbb", when);          // same size and time
        Write(src, "resized.txt", "longer", when); Write(dst, "resized.txt", "old", when);   // size differs
        Write(src, "retimed.txt", "xxxx", when); Write(dst, "retimed.txt", "yyyy", when.AddHours(-1));
        Write(src, "sub/new.txt", "n", when);
        Write(dst, "gone/extra.txt", "e", when);

        var vm = new SyncViewModel { Source = src, Dest = dst };
        await vm.RunAsync();
        Assert.Equal("bbbb", File.ReadAllText(Path.Combine(dst, "same.txt")));
        Assert.Equal("longer", File.ReadAllText(Path.Combine(dst, "resized.txt")));
        Assert.Equal("xxxx", File.ReadAllText(Path.Combine(dst, "retimed.txt")));
        Assert.Equal("n", File.ReadAllText(Path.Combine(dst, "sub", "new.txt")));
        Assert.True(File.Exists(Path.Combine(dst, "gone", "extra.txt")));
        Assert.Contains("3 copié(s), 0 supprimé(s), 1 inchangé(s)", vm.Status);

        // The copies carry the source's time, so a second run finds them unchanged.
        vm.Mirror = true;
        await vm.RunAsync();
        Assert.False(Directory.Exists(Path.Combine(dst, "gone")));
        Assert.Contains("0 copié(s), 1 supprimé(s), 4 inchangé(s)", vm.Status);
        Assert.Equal(100, vm.Progress);
        Assert.True(vm.ShowProgress);
        Assert.True(File.Exists(Path.Combine(src, "same.txt")));
    }

    [Fact]
    public void CanRun_needs_two_separate_existing_folders_and_follows_every_change()
    {
        using var t = new TempHome();
        var a = Directory.CreateDirectory(Path.Combine(t.Root, "a")).FullName;
        var inner = Directory.CreateDirectory(Path.Combine(a, "inner")).FullName;
        var ab = Directory.CreateDirectory(Path.Combine(t.Root, "ab")).FullName;
        var vm = new SyncViewModel();
        var raised = 0;
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SyncViewModel.CanRun)) raised++; };

        vm.Source = a;
        vm.Dest = a + Path.DirectorySeparatorChar;
        Assert.False(vm.CanRun);
        vm.Dest = inner;
        Assert.False(vm.CanRun);
        vm.Source = inner; vm.Dest = a;
        Assert.False(vm.CanRun);
        vm.Source = a; vm.Dest = Path.Combine(t.Root, "missing");
        Assert.False(vm.CanRun);
        vm.Dest = ab;                       // shares a name prefix, yet is not inside a
        Assert.True(vm.CanRun);
        vm.IsRunning = true;
        Assert.False(vm.CanRun);
        Assert.Equal(9, raised);
    }
}

public class RepairTests
{
    [AvaloniaFact]
    public void Erasing_steps_refuse_until_their_tick_is_set_and_say_why()
    {
        var vm = new RepairViewModel();
        vm.FormatRecovery();
        Assert.Contains("Coche la case", vm.Status);
        Assert.Contains("formatage", vm.Status);
        vm.RebuildRaw();
        Assert.Contains("Coche la case", vm.Status);
        Assert.Contains("reconstruction", vm.Status);
        Assert.False(vm.BusyNow);

        // Ticked, the step goes on; off Windows it stops there and says so.
        if (FileHelper.IsWindows) return;
        vm.ConfirmFormat = true;
        vm.FormatRecovery();
        Assert.Contains("nécessite Windows", vm.Status);
        vm.ConfirmRebuild = true;
        vm.RebuildRaw();
        Assert.Contains("nécessite Windows", vm.Status);
        Assert.False(vm.BusyNow);
    }
}

public class PartitionTests
{
    [AvaloniaFact]
    public async Task RefreshAsync_lists_the_root_volume_with_its_usage()
    {
        var vm = new PartitionViewModel();
        await vm.RefreshAsync();
        var root = Path.GetPathRoot(FileHelper.IsWindows ? FileHelper.WinDir() : "/")!;
        Assert.Contains(vm.Volumes, x => x.Root == root);
        var v = vm.Volumes.First(x => x.Root == root);
        Assert.InRange(v.UsedPercent, 0.0, 100.0);
        Assert.Contains(" utilisés sur ", v.UsageText);
        Assert.StartsWith(root.TrimEnd('\\'), v.Title);
    }
}
