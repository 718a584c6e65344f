using Avalonia;
using Avalonia.Logging;
using LCleanerGUI.Core;
using Velopack;

namespace LCleanerGUI;

public static class Program
{
    /// <summary>
    /// Three starts: <c>--shots DIR [THEME]</c> renders every page to PNG files, <c>--clean [ID]</c>
    /// runs a cleaning profile with no window (what the Windows scheduled task launches), and
    /// anything else opens the window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack must see the process first: it handles its install hooks, and UpdateChecker's
        // UpdateManager throws without it.
        VelopackApp.Build().Run();

        if (args.Length > 0 && args[0] == "--shots")
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage : LCleanerGUI --shots DOSSIER [THÈME]");
                return 2;
            }
            ShotRenderer.Run(args[1], args.Length > 2 ? args[2] : null);
            return 0;
        }

        if (args.Length > 0 && args[0] == "--clean")
        {
            var (items, freed) = HeadlessClean.Run(args.Length > 1 ? args[1] : null);
            Console.WriteLine($"Nettoyage terminé : {items} élément{(items > 1 ? "s" : "")} supprimé{(items > 1 ? "s" : "")}, {FileHelper.FormatSize(freed)} libéré{(freed > 1 ? "s" : "")}.");
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Binding warnings go to the console, so a name a view binds and its view model lacks shows up
    // when the program is started from a terminal.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTextWriter(Console.Error, LogEventLevel.Warning, LogArea.Binding);
}
