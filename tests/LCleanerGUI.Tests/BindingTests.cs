using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LCleanerGUI.ViewModels;
using LCleanerGUI.Views;

namespace LCleanerGUI.Tests;

/// <summary>The pages whose view and view model did not meet: each is driven through its real view.</summary>
public class BindingTests
{
    /// <summary>
    /// The view must be in a shown window to attach, apply its templates and start its bindings.
    /// </summary>
    static Window Show(Control view, object vm)
    {
        view.DataContext = vm;
        var w = new Window { Width = 1180, Height = 760, Content = view };
        w.Show();
        return w;
    }

    /// <summary>The controls of a type under root, once pending bindings and layout have run.</summary>
    static List<T> Find<T>(Control root) where T : Control
    {
        // RunJobs runs the queued dispatcher work, and UpdateLayout creates the item containers so
        // that their controls exist as visual descendants.
        Dispatcher.UIThread.RunJobs();
        (TopLevel.GetTopLevel(root) as Window)?.UpdateLayout();
        return root.GetVisualDescendants().OfType<T>().ToList();
    }

    [AvaloniaFact]
    public async Task Unticked_duplicate_survives_the_deletion_of_its_ticked_twins()
    {
        using var t = new TempHome();
        // Three files of 2048 bytes, which the scan groups into a single set (the test asserts
        // exactly one group).
        var files = new[] { "a.bin", "b.bin", "c.bin" }.Select(n => t.File("dups/" + n, 2048)).ToList();
        var vm = new DuplicateFinderViewModel { ScanPath = Path.Combine(t.Home, "dups") };
        var view = new DuplicateFinderView();
        var w = Show(view, vm);
        await vm.ScanAsync();

        var boxes = Find<CheckBox>(view);
        Assert.Equal(3, boxes.Count);
        var group = Assert.Single(vm.Groups);
        // The scan keeps the first copy and ticks the others; the user unticks one of them.
        var spared = group.Files[1];
        // Unticking through the CheckBox shows that the binding carries the change to the item's
        // Selected.
        boxes.Single(b => b.DataContext == spared).IsChecked = false;
        Assert.False(spared.Selected);
        Assert.True(vm.CanDelete);

        await vm.DeleteSelectedAsync();
        Assert.True(File.Exists(group.Files[0].Path));
        Assert.True(File.Exists(spared.Path));
        Assert.False(File.Exists(group.Files[2].Path));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Delete_button_follows_the_ticks()
    {
        using var t = new TempHome();
        t.File("dups/a.bin", 2048); t.File("dups/b.bin", 2048);
        var vm = new DuplicateFinderViewModel { ScanPath = Path.Combine(t.Home, "dups") };
        var view = new DuplicateFinderView();
        var w = Show(view, vm);
        await vm.ScanAsync();
        var delete = Find<Button>(view).Single(b => b.Content as string == "Supprimer la sélection");
        Assert.True(delete.IsEnabled);

        // RunJobs lets the CanDelete change reach the button's IsEnabled.
        foreach (var box in Find<CheckBox>(view)) box.IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        Assert.False(delete.IsEnabled);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Health_scan_shows_its_score_label_and_progress()
    {
        using var t = new TempHome();
        // 20 Mio of shell history: the score falls into the 75 band ("Correct").
        using (var fs = File.Create(Path.Combine(t.Home, ".bash_history"))) fs.SetLength(20L << 20);
        var vm = new HealthCheckViewModel();
        var view = new HealthCheckView();
        var w = Show(view, vm);
        await vm.ScanAsync();

        var texts = Find<TextBlock>(view);
        Assert.Equal(75, vm.Score);
        Assert.Contains(texts, tb => tb.FontSize == 38 && tb.Text == "75");
        Assert.Contains(texts, tb => tb.FontSize == 13 && tb.Text == "Correct");
        Assert.Equal(100, Find<ProgressBar>(view).Single().Value);
        // No scan starts while a clean runs.
        vm.IsCleaning = true;
        Assert.False(Find<Button>(view).Single(b => b.Content as string == "Analyser maintenant").IsEnabled);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Unticked_registry_issue_is_left_out_of_the_fix()
    {
        var vm = new RegistryViewModel();
        var kept = new RegistryIssueVM { Description = "Programme de démarrage introuvable", RootHive = "HKCU" };
        var fixedOne = new RegistryIssueVM { Description = "Extension orpheline", RootHive = "HKCR" };
        vm.Issues.Add(kept); vm.Issues.Add(fixedOne);
        var view = new RegistryView();
        var w = Show(view, vm);

        Find<CheckBox>(view).Single(b => b.DataContext == kept).IsChecked = false;
        Assert.False(kept.Selected);
        await vm.FixSelectedAsync();
        // After the fix, only the unticked issue remains in the list.
        Assert.Equal(new[] { kept }, vm.Issues);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Drive_list_shows_the_drive_it_will_wipe_once_loaded()
    {
        var vm = new DriveWiperViewModel();
        var view = new DriveWiperView();
        var w = Show(view, vm);
        // The drives load in the background, so the test polls up to 40 × 50 ms = 2 s and pumps
        // the dispatcher each time so the load can finish on the UI thread.
        for (int i = 0; i < 40 && vm.Drives.Count == 0; i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }

        Assert.NotEmpty(vm.Drives);
        Assert.Equal(vm.SelectedDriveIndex, Find<ComboBox>(view).First().SelectedIndex);
        w.Close();
    }
}
