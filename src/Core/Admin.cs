using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace LCleanerGUI.Core;

/// <summary>Administrator rights: whether this process has them, and a relaunch that asks for them.</summary>
public static class Admin
{
    /// <summary>True when the process runs elevated (Windows administrator, root elsewhere).</summary>
    public static bool IsAdmin => Environment.IsPrivilegedProcess;

    /// <summary>
    /// Windows: starts this program again with the "runas" verb (the UAC prompt), then closes this
    /// instance. A refused prompt keeps this instance open. Elsewhere it does nothing.
    /// </summary>
    public static void Relaunch()
    {
        if (!FileHelper.IsWindows || Environment.ProcessPath is not { } exe) return;
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
        }
        catch { return; }
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else
            Environment.Exit(0);
    }
}
