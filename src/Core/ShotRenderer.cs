/*
 * Renders each view to a PNG file in outDir using Avalonia's headless platform. The app is
 * configured without being started. On the UI thread, an optional theme is applied, then each view
 * gets its own view model and is captured in turn, followed by the whole main window. One line per
 * capture is appended to log.txt. done.txt is written last to mark that the run finished.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Threading;
using LCleanerGUI.Services;
using LCleanerGUI.ViewModels;
using LCleanerGUI.Views;

namespace LCleanerGUI.Core;

/// <summary>
/// Génère des captures PNG de chaque vue (contrôles couleur résolus), via le
/// moteur de rendu headless d'Avalonia. Utilisé par --shots.
/// </summary>
public static class ShotRenderer
{
    public static void Run(string outDir, string? theme = null)
    {
        Directory.CreateDirectory(outDir);
        // UseHeadlessDrawing is set to false so Skia draws real pixels. Without it, the captured
        // frames would carry no drawn content.
        AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .SetupWithoutStarting();

        // Invoke blocks until every capture has finished, so done.txt is written only afterwards.
        Dispatcher.UIThread.Invoke(() =>
        {
            // Applique un thème pour les captures (persist désactivé pour ne pas
            // écraser le thème enregistré).
            if (!string.IsNullOrWhiteSpace(theme))
            {
                ThemeManager.Persist = false;
                ThemeManager.Apply(theme!);
            }
            Capture(outDir, "dashboard", new DashboardView { DataContext = new DashboardViewModel() });
            Capture(outDir, "health", new HealthCheckView { DataContext = new HealthCheckViewModel() });
            Capture(outDir, "custom", new CustomCleanView { DataContext = new CustomCleanViewModel() });
            Capture(outDir, "privacy", new PrivacyView { DataContext = new PrivacyViewModel() });
            Capture(outDir, "sysinfo", new SystemInfoView { DataContext = new SystemInfoViewModel() });
            Capture(outDir, "optimizer", new OptimizerView { DataContext = new OptimizerViewModel() });
            Capture(outDir, "scheduler", new SchedulerView { DataContext = new SchedulerViewModel() });
            Capture(outDir, "updater", new UpdaterView { DataContext = new UpdaterViewModel() });
            Capture(outDir, "partition", new PartitionView { DataContext = new PartitionViewModel() });
            Capture(outDir, "backup", new BackupView { DataContext = new BackupViewModel() });
            Capture(outDir, "recovery", new RecoveryView { DataContext = new RecoveryViewModel() });
            Capture(outDir, "diskimage", new DiskImageView { DataContext = new DiskImageViewModel() });
            Capture(outDir, "sync", new SyncView { DataContext = new SyncViewModel() });
            Capture(outDir, "repair", new RepairView { DataContext = new RepairViewModel() });
            Capture(outDir, "options", new OptionsView { DataContext = new OptionsViewModel() });
            // Fenêtre entière (barre latérale + contenu) — capture le shell.
            CaptureWindow(outDir, "app", new MainWindow());
        });
        // This is reached only if no view or view model constructor throws, since those run
        // outside Snap's try block.
        File.WriteAllText(Path.Combine(outDir, "done.txt"), "ok");
    }

    private static void CaptureWindow(string dir, string name, Window win)
        => Snap(dir, name, win);

    /// <summary>
    /// Every view is hosted in a borderless 1180x760 window, so all screenshots share the same
    /// size.
    /// </summary>
    private static void Capture(string dir, string name, Control view)
    {
        var w = new Window
        {
            Width = 1180,
            Height = 760,
            SystemDecorations = SystemDecorations.None,
            Content = view
        };
        Snap(dir, name, w);
    }

    private static void Snap(string dir, string name, Window win)
    {
        try
        {
            win.Show();
            // Each of the 50 passes runs pending background jobs, ticks the render timer and
            // sleeps 120 ms. That gives bindings and async loading about six seconds to settle
            // before the frame is taken.
            for (int i = 0; i < 50; i++)
            {
                Dispatcher.UIThread.RunJobs(DispatcherPriority.Background);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick(1);
                Thread.Sleep(120);
            }
            var bmp = win.CaptureRenderedFrame();
            // CaptureRenderedFrame can return null; in that case no PNG is written and the log
            // records NULL.
            bmp?.Save(Path.Combine(dir, name + ".png"));
            // log.txt is appended to, never truncated, so lines from earlier runs stay in it.
            File.AppendAllText(Path.Combine(dir, "log.txt"), name + "=" + (bmp == null ? "NULL" : "OK") + "\n");
            win.Close();
        }
        catch (Exception ex)
        {
            // A failure is logged with the exception type and message, and the next capture still
            // proceeds.
            File.AppendAllText(Path.Combine(dir, "log.txt"), $"{name}=ERR {ex.GetType().Name}: {ex.Message}\n");
        }
    }
}
