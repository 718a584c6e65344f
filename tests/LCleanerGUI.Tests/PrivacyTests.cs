using Avalonia.Headless.XUnit;
using LCleanerGUI.Core;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Tests;

public class PrivacyTests
{
    [AvaloniaFact]
    public async Task Scan_lists_history_and_trash_and_clean_removes_them()
    {
        using var t = new TempHome();
        var history = t.File(".bash_history", 100);
        var trashed = t.File(".local/share/Trash/files/old.txt", 200);
        var info = t.File(".local/share/Trash/info/old.txt.trashinfo", 50);
        var vm = new PrivacyViewModel();
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await vm.ScanAsync();
        Assert.Equal(["Corbeille", "Historique Bash"], vm.Items.Select(i => i.Description));
        Assert.Equal(FileHelper.FormatSize(300), vm.TotalSizeText);
        Assert.Equal($"2 éléments trouvés — {FileHelper.FormatSize(300)}", vm.Status);
        // The view binds these names, not the base ones: they must be raised.
        Assert.Contains(nameof(vm.IsBusy), raised);
        Assert.Contains(nameof(vm.TotalSizeText), raised);
        Assert.Contains(nameof(vm.Status), raised);
        Assert.False(vm.IsBusy);

        await vm.CleanAsync();
        Assert.False(File.Exists(history) || File.Exists(trashed) || File.Exists(info));
        Assert.Empty(vm.Items);
        Assert.Equal($"✓ 2 éléments supprimés — {FileHelper.FormatSize(350)} libérés", vm.Status);
    }
}
