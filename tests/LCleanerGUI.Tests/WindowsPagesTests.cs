using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LCleanerGUI.ViewModels;
using LCleanerGUI.Views;

namespace LCleanerGUI.Tests;

/// <summary>Updater, Uninstall, Startup and Repair pages: the winget table, the program list's rules, their off-Windows state, and Repair's refusal.</summary>
public class WindowsPagesTests
{
    [Fact]
    public void WingetTable_RowsBetweenNoiseAndSummary_WideNameKeepsColumns()
    {
        // Spinner frames and a source progress bar redrawn with CR, then the header on the same
        // line; a CJK name (two cells per character) and a name starting with a number; the summary
        // and a note after the rows.
        var output =
            "  ██████████▒▒▒▒▒▒▒▒▒▒  1.00 MB / 2.00 MB\r  ████████████████████  2.00 MB / 2.00 MB\r\n" +
            "\r   - \r   \\ \r   | \r   / \r          \rName                          Id                          Version     Available   Source\r\n" +
            "----------------------------------------------------------------------------------------\r\n" +
            "Git                           Git.Git                     2.43.0      2.44.0      winget\r\n" +
            "网易云音乐                    NetEase.CloudMusic          2.10.10     3.0.1       winget\r\n" +
            "360 Total Security            Qihoo.360TotalSecurity      11.0.0.1    11.0.0.1028 winget\r\n" +
            "3 upgrades available.\r\n" +
            "1 package(s) have version numbers that cannot be determined. Use --include-unknown to see all results.\r\n";

        var rows = UpdaterViewModel.ParseUpgradeTable(output);

        // Columns are cut at the header's positions counted in display cells, so the CJK row still
        // yields a whole Id and version.
        Assert.Equal(new[] { "Git", "网易云音乐", "360 Total Security" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { "Git.Git", "NetEase.CloudMusic", "Qihoo.360TotalSecurity" }, rows.Select(r => r.Id));
        Assert.Equal(new[] { "2.43.0 → 2.44.0", "2.10.10 → 3.0.1", "11.0.0.1 → 11.0.0.1028" }, rows.Select(r => r.VersionText));
    }

    [Fact]
    public void WingetTable_FrenchHeaderAndTruncatedName()
    {
        var output =
            "Nom                                     ID                                        Version       Disponible    Source\n" +
            "--------------------------------------------------------------------------------------------------------------------\n" +
            "Microsoft Visual C++ 2015-2022 Redistr… Microsoft.VCRedist.2015+.x64              14.36.32532.0 14.40.33810.0 winget\n" +
            "Mozilla Firefox (fr)                    Mozilla.Firefox.fr                        124.0.1       125.0         winget\n" +
            "2 mises à niveau disponibles.\n";

        var rows = UpdaterViewModel.ParseUpgradeTable(output);

        Assert.Equal(2, rows.Count);
        // A name cut with "…" fills its whole column and is kept as shown.
        Assert.Equal("Microsoft Visual C++ 2015-2022 Redistr…", rows[0].Name);
        Assert.Equal("Microsoft.VCRedist.2015+.x64", rows[0].Id);
        Assert.Equal("14.36.32532.0 → 14.40.33810.0", rows[0].VersionText);
        Assert.Equal("Mozilla.Firefox.fr", rows[1].Id);
    }

    [Fact]
    public void WingetTable_NoUpgrade_GivesNoRow()
    {
        // The spinner's single '-' frames must not be taken for the table's separator.
        Assert.Empty(UpdaterViewModel.ParseUpgradeTable(
            "\r   - \r   \\ \r   - \r          \rNo installed package found matching input criteria.\r\n"));
        // Empty output gives no row.
        Assert.Empty(UpdaterViewModel.ParseUpgradeTable(""));
    }

    static InstalledAppVM? Row(params (string Name, object Value)[] values) =>
        UninstallViewModel.ToRow(n => values.FirstOrDefault(v => v.Name == n).Value);

    [Fact]
    public void UninstallRows_SkipRules_Conversions_FilterAndEachSort()
    {
        var zoom = Row(("DisplayName", "Zoom Workplace"), ("Publisher", "Zoom Video Communications, Inc."),
            ("EstimatedSize", 300000), ("InstallDate", "20240115"), ("UninstallString", "\"C:\\Zoom\\uninstall.exe\""))!;
        var zip = Row(("DisplayName", "7-Zip 23.01 (x64)"), ("Publisher", "Igor Pavlov"), ("DisplayVersion", "23.01"),
            ("EstimatedSize", 5800), ("InstallDate", "20231102"), ("UninstallString", "C:\\7-Zip\\Uninstall.exe"))!;
        var notepad = Row(("DisplayName", "Notepad++"), ("Publisher", "Notepad++ Team"), ("InstallDate", "garbage"),
            ("UninstallString", "C:\\Notepad++\\uninstall.exe"))!;
        var audacity = Row(("DisplayName", "Audacity 3.4.2"), ("EstimatedSize", 65000), ("InstallDate", "20240301"),
            ("UninstallString", "MsiExec.exe /X{1234}"))!;

        // Without an UninstallString the entry is skipped.
        Assert.Null(Row(("DisplayName", "Orphan")));
        // Without a DisplayName the entry is skipped.
        Assert.Null(Row(("UninstallString", "x.exe")));
        // SystemComponent = 1 hides the entry even when it has a name and an uninstall string.
        Assert.Null(Row(("DisplayName", "KB5034441"), ("UninstallString", "x.exe"), ("SystemComponent", 1)));
        // EstimatedSize counts KiB; InstallDate yyyyMMdd shows as dd/MM/yyyy; missing ones show a dash.
        Assert.Equal("5,7 Mo", zip.SizeText);
        Assert.Equal("02/11/2023", zip.InstallDate);
        Assert.Equal(("—", "—"), (notepad.SizeText, notepad.InstallDate));

        var apps = new[] { zoom, zip, notepad, audacity };
        string[] Names(string search, int sort) => UninstallViewModel.Arrange(apps, search, sort).Select(a => a.DisplayName).ToArray();

        // Sort 0 is by name.
        Assert.Equal(new[] { "7-Zip 23.01 (x64)", "Audacity 3.4.2", "Notepad++", "Zoom Workplace" }, Names("", 0));
        // Sort 1 is largest first (300000, 65000, 5800 KiB), and Notepad++ with no size comes
        // last.
        Assert.Equal(new[] { "Zoom Workplace", "Audacity 3.4.2", "7-Zip 23.01 (x64)", "Notepad++" }, Names("", 1));
        // Sort 2 is newest install first, and the unreadable date comes last.
        Assert.Equal(new[] { "Audacity 3.4.2", "Zoom Workplace", "7-Zip 23.01 (x64)", "Notepad++" }, Names("", 2));
        // Sort 3 is by publisher (Igor, Notepad++, Zoom), and Audacity with none comes last.
        Assert.Equal(new[] { "7-Zip 23.01 (x64)", "Notepad++", "Zoom Workplace", "Audacity 3.4.2" }, Names("", 3));
        // "pavlov" matches only the publisher.
        Assert.Equal(new[] { "7-Zip 23.01 (x64)" }, Names("pavlov", 0));
        // Name or publisher, any case, the search trimmed.
        Assert.Equal(new[] { "Zoom Workplace" }, Names("ZOOM", 0));
        Assert.Equal(new[] { "Notepad++" }, Names("  note ", 0));
    }

    [AvaloniaFact]
    public async Task OffWindows_PagesShowEmptyListsAndSayWindowsIsNeeded()
    {
        // On Windows the test checks nothing; it covers the off-Windows state only.
        if (OperatingSystem.IsWindows()) return;

        var uninstall = new UninstallViewModel();
        await uninstall.LoadAsync();
        Assert.Empty(uninstall.FilteredApps);
        // French keeps the singular for zero.
        Assert.Equal("0 programme", uninstall.CountText);
        Assert.Contains("nécessite Windows", uninstall.StatusText);

        var startup = new StartupViewModel();
        await startup.LoadAsync();
        Assert.Empty(startup.Entries);
        Assert.False(startup.IsBusy);
        Assert.Contains("nécessite Windows", startup.StatusText);

        var updater = new UpdaterViewModel();
        await updater.RefreshAsync();
        Assert.Empty(updater.Updates);
        // No search ran, so the "all up to date" banner must not show.
        Assert.False(updater.Empty);
        // The actions stay available after the refusal.
        Assert.True(updater.CanAct);
        Assert.Contains("nécessite Windows", updater.Status);
    }

    [AvaloniaFact]
    public void Repair_FormatUnticked_RefusalStaysShown()
    {
        var view = new RepairView { DataContext = new RepairViewModel() };
        // The window is shown so the view is laid out and its buttons exist in the visual tree.
        var w = new Window { Width = 1180, Height = 760, Content = view };
        w.Show();
        // Runs the queued layout work before the click.
        Dispatcher.UIThread.RunJobs();
        // Clicked without ticking the confirmation box first.
        view.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Formater le support")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        var refusal = view.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text?.StartsWith("Coche la case") == true);
        // IsEffectivelyVisible also requires every ancestor to be visible.
        Assert.True(refusal.IsEffectivelyVisible);
        w.Close();
    }
}
