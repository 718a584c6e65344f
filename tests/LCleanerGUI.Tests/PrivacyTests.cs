using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class PrivacyTests
{
    [AvaloniaFact]
    public async Task Scan_lists_history_and_trash_and_clean_zeroes_the_history_and_removes_them()
    {
        using var t = new TempHome();
        var text = string.Concat(Enumerable.Range(0, 800).Select(i => $"secret {i}\n"));
        var history = Path.Combine(t.Home, ".bash_history");
        File.WriteAllText(history, text);
        // A handle kept open still reads the history's blocks once it is deleted.
        using var kept = new FileStream(history, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var trashed = t.File(".local/share/Trash/files/old.txt", 200);
        var info = t.File(".local/share/Trash/info/old.txt.trashinfo", 50);
        var vm = new PrivacyViewModel();
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await vm.ScanAsync();
        Dispatcher.UIThread.RunJobs(); // progress still queued must not overwrite the summary
        Assert.Equal(["Historique Bash", "Corbeille"], vm.Items.Select(i => i.Description));
        Assert.Equal(FileHelper.FormatSize(text.Length + 200), vm.TotalSizeText);
        Assert.Equal($"2 éléments trouvés — {FileHelper.FormatSize(text.Length + 200)}", vm.Status);
        // The view binds these names, not the base ones: they must be raised.
        Assert.Contains(nameof(vm.IsBusy), raised);
        Assert.Contains(nameof(vm.TotalSizeText), raised);
        Assert.Contains(nameof(vm.Status), raised);
        Assert.False(vm.IsBusy);

        await vm.CleanAsync();
        Assert.False(File.Exists(history) || File.Exists(trashed) || File.Exists(info));
        Assert.Empty(vm.Items);
        // The whole text was overwritten with zeros before the history was deleted.
        var bytes = new byte[kept.Length];
        kept.ReadExactly(bytes);
        Assert.True(text.Length > 4096 && bytes.Length == text.Length && bytes.All(b => b == 0));
        Assert.Equal($"✓ 2 éléments supprimés — {FileHelper.FormatSize(text.Length + 250)} libérés", vm.Status);
    }

    [AvaloniaFact]
    public async Task Unticked_row_is_left_out_of_the_total_and_the_clean_which_stays_with_the_scanning_module()
    {
        using var t = new TempHome();
        var history = Path.Combine(t.Home, ".bash_history");
        File.WriteAllText(history, "secret\n");
        using var kept = new FileStream(history, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var trashed = t.File(".local/share/Trash/files/old.txt", 200);
        var vm = new PrivacyViewModel();
        await vm.ScanAsync();

        vm.Items.Single(i => i.Description == "Corbeille").Selected = false;
        Assert.Equal(FileHelper.FormatSize(7), vm.TotalSizeText);
        // Choosing another module after the scan does not hand it this result.
        vm.SelectedModuleIndex = 0;
        await vm.CleanAsync();
        Assert.True(File.Exists(trashed));
        Assert.False(File.Exists(history));
        Assert.Equal(new byte[7], new BinaryReader(kept).ReadBytes(7));
    }
}
