using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using LCleanerGUI.Core;
using LCleanerGUI.Services;
using LCleanerGUI.ViewModels;
using LCleanerGUI.Views;
using Velopack;

namespace LCleanerGUI.Tests;

public class OptionsTests
{
    static bool _velopack;

    // UpdateChecker's UpdateManager needs Velopack set up first, as Program.Main does: once per
    // process (it refuses a second Run), after TMPDIR points at the test's folder (it logs there).
    static void SetUpVelopack()
    {
        if (_velopack) return;
        VelopackApp.Build().Run();
        _velopack = true;
    }

    // A fresh home has no ~/.local/share yet: settings must still be written under it, never in the
    // working folder. Checked before anything is saved.
    static void AssertDataDirIn(TempHome t) => Assert.StartsWith(t.Home, AppSettings.DataDir);

    // The test application is shared: put the default theme back without saving it.
    static void ResetTheme()
    {
        ThemeManager.Persist = false;
        ThemeManager.Apply("light");
        ThemeManager.Persist = true;
    }

    static Color Brush(string key) => ((SolidColorBrush)Application.Current!.Resources[key]!).Color;

    [AvaloniaFact]
    public void Themes_recolour_the_resources_and_the_saved_one_comes_back_at_start()
    {
        using var t = new TempHome();
        AssertDataDirIn(t);
        try
        {
            ThemeManager.Apply("dark");
            Assert.Equal(Color.Parse("#1c1c1e"), Brush("Bg"));
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

            // Screenshots apply a theme without saving it: the next start still opens in dark.
            ThemeManager.Persist = false;
            ThemeManager.Apply("light");
            Assert.Equal(Color.Parse("#f5f5f7"), Brush("Bg"));
            ThemeManager.ApplySaved();
            Assert.Equal(Color.Parse("#1c1c1e"), Brush("Bg"));

            ThemeManager.Persist = true;
            ThemeManager.ApplyCustom(Color.Parse("#ff2d55"), Color.Parse("#fbf7ef"), false);
            Assert.Equal(Color.Parse("#ff2d55"), Brush("Accent"));
            Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
            ThemeManager.Persist = false;
            ThemeManager.Apply("dark");
            ThemeManager.ApplySaved();
            Assert.Equal(Color.Parse("#ff2d55"), Brush("Accent"));
            Assert.Equal(Color.Parse("#fbf7ef"), Brush("Bg"));
        }
        finally { ResetTheme(); }
    }

    [AvaloniaFact]
    public async Task Saved_options_come_back_in_a_new_page_and_keep_the_theme_chosen_meanwhile()
    {
        using var t = new TempHome();
        AssertDataDirIn(t);
        SetUpVelopack();
        var logs = Path.Combine(t.Root, "journaux");
        var vm = new OptionsViewModel { StartWithWindows = true, LogFolder = logs, SelectedLanguageIndex = 0 };
        try
        {
            // The theme is saved on its own while the page is open; saving the page must not undo it.
            ThemeManager.Apply("midnight");
            await vm.SaveAsync();
        }
        finally { ResetTheme(); }

        Assert.True(vm.HasSavedMessage);
        Assert.Contains("Windows", vm.SavedMessage); // off Windows the logon start cannot apply
        var again = new OptionsViewModel();
        Assert.True(again.StartWithWindows);
        Assert.Equal(logs, again.LogFolder);
        Assert.Equal("Français", again.Languages[again.SelectedLanguageIndex]);
        Assert.Equal("midnight", AppSettings.Load().Theme);
    }

    [AvaloniaFact]
    public async Task Checking_updates_outside_an_installed_copy_says_so_and_frees_the_button()
    {
        using var t = new TempHome();
        SetUpVelopack();
        var vm = new OptionsViewModel();
        await vm.CheckUpdatesAsync();
        Assert.True(vm.CanCheckUpdates);
        Assert.False(vm.UpdateAvailable);
        Assert.True(vm.HasUpdateMessage);
        Assert.Contains("version installée", vm.UpdateMessage);
    }

    // The page's margins count in what scrolls: scrolled to its end at the window's own size, the
    // save button is whole inside the visible part of the page.
    [AvaloniaFact]
    public void The_options_page_scrolls_to_its_save_button_in_the_window()
    {
        using var t = new TempHome();
        SetUpVelopack();
        var window = new MainWindow();
        window.Show();
        window.Open("options");
        window.UpdateLayout();
        Assert.Equal(new Size(1180, 760), window.ClientSize);
        var page = window.GetVisualDescendants().OfType<OptionsView>().Single();
        var scroll = page.GetVisualDescendants().OfType<ScrollViewer>().First();
        scroll.ScrollToEnd();
        window.UpdateLayout();
        var save = page.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Enregistrer les options");
        Assert.InRange(save.TranslatePoint(new Point(0, save.Bounds.Height), scroll)!.Value.Y, 0, scroll.Viewport.Height);
        window.Close();
    }
}
