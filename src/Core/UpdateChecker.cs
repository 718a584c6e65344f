using Velopack;
using Velopack.Sources;

namespace LCleanerGUI.Core;

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// Mise à jour via Velopack depuis le feed FeedUrl.
/// Hors installation Velopack → aucune mise à jour ici.
/// </summary>
public static class UpdateChecker
{
    public const string FeedUrl = "https://mirito.com/updates";

    /// <summary>
    /// One manager serves every call. _pending keeps a downloaded update until it is applied.
    /// </summary>
    static readonly UpdateManager _mgr = new(FeedUrl);
    static Velopack.UpdateInfo? _pending;

    /// <summary>
    /// Any exception is treated as not installed.
    /// </summary>
    public static bool IsInstalled { get { try { return _mgr.IsInstalled; } catch { return false; } } }

    public static string CurrentVersion
    {
        get
        {
            try { var v = _mgr.CurrentVersion; if (v != null) return v.ToString(); } catch { }
            // Outside a Velopack install, the assembly version is used, trimmed to
            // major.minor.build.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "3.0.2";
        }
    }

    public static bool UpdateReady => _pending != null;

    /// <summary>
    /// Missing notes become an empty string.
    /// </summary>
    static UpdateInfo Map(Velopack.UpdateInfo i) => new UpdateInfo { Version = i.TargetFullRelease.Version.ToString(), Notes = i.TargetFullRelease.NotesMarkdown ?? "" };

    /// <summary>Vérifie s'il y a une mise à jour (sans télécharger). Null si inexistante / pas installé via Velopack.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        // Every failure returns null, the same as when there is no update.
        try
        {
            if (!_mgr.IsInstalled) return null;
            var info = await _mgr.CheckForUpdatesAsync();
            return info == null ? null : Map(info);
        }
        catch { return null; }
    }

    /// <summary>Vérifie + télécharge la mise à jour (progression 0-100).</summary>
    public static async Task<UpdateInfo?> CheckAndDownloadAsync(Action<int>? progress = null)
    {
        try
        {
            if (!_mgr.IsInstalled) return null;
            var info = await _mgr.CheckForUpdatesAsync();
            if (info == null) return null;
            await _mgr.DownloadUpdatesAsync(info, p => progress?.Invoke(p));
            // Set only after the download completes, so both apply methods do nothing before then.
            _pending = info;
            return Map(info);
        }
        catch { return null; }
    }

    /// <summary>Applique la mise à jour téléchargée et redémarre l'application.</summary>
    public static void ApplyAndRestart()
    {
        if (_pending == null) return;
        try { _mgr.ApplyUpdatesAndRestart(_pending); } catch { }
    }

    /// <summary>Applique la mise à jour après la fermeture de l'app, puis relance.</summary>
    public static void ApplyOnExit()
    {
        if (_pending == null) return;
        // Waits for this process to exit, applies the update with its UI shown, then relaunches.
        try { _mgr.WaitExitThenApplyUpdates(_pending, silent: false, restart: true); } catch { }
    }
}
