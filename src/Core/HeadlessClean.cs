/*
 * Runs one cleaning pass with no window. It looks up a saved schedule by id and picks modules from
 * its scope. Each module is scanned, then cleaned, in turn, and its item count and freed bytes are
 * added to the totals. A run record is then appended to the schedule store.
 */
using System.Collections.Generic;
using LCleanerGUI.Modules;

namespace LCleanerGUI.Core;

/// <summary>
/// Point d'entrée du mode planifié en ARRIÈRE-PLAN — lancé par la tâche Windows
/// planifiée (schtasks). Exécute un profil sans afficher la fenêtre.
/// </summary>
public static class HeadlessClean
{
    public static (int items, long freed) Run(string? profileId = null, bool manual = false)
    {
        CleanSchedule? sched = profileId is null ? null : ScheduleStore.Find(profileId);
        // With no profileId, or no schedule found, the scope falls back to System, Browsers and
        // Packages, so Privacy only runs when a schedule asks for it.
        CleanScope scope = sched?.Scope
            ?? (CleanScope.System | CleanScope.Browsers | CleanScope.Packages);

        long freed = 0;
        int itemsTotal = 0;

        foreach (var mod in ModulesFor(scope))
        {
            try
            {
                // GetResult blocks on each task, so modules run one after another on the calling
                // thread.
                var scan = mod.ScanAsync(null).GetAwaiter().GetResult();
                var (items, f) = mod.CleanAsync(scan, null).GetAwaiter().GetResult();
                itemsTotal += items;
                freed += f;
            }
            catch { }
        }

        // A record is written even when every module failed, with zero items and zero bytes.
        ScheduleStore.AppendRun(new CleanRun
        {
            At = DateTime.Now,
            Profile = profileId ?? "",
            Name = sched?.Name ?? (manual ? "Nettoyage manuel" : "Nettoyage automatique"),
            Items = itemsTotal,
            Freed = freed,
            Manual = manual
        });
        return (itemsTotal, freed);
    }

    /// <summary>
    /// Modules are yielded lazily in a fixed order, System, Browsers, Packages, Privacy, and each
    /// one is a fresh instance.
    /// </summary>
    private static IEnumerable<ICleanModule> ModulesFor(CleanScope scope)
    {
        if (scope.HasFlag(CleanScope.System)) yield return new SystemCleaner();
        if (scope.HasFlag(CleanScope.Browsers)) yield return new BrowserCleaner();
        if (scope.HasFlag(CleanScope.Packages)) yield return new PackageCleaner();
        if (scope.HasFlag(CleanScope.Privacy)) yield return new PrivacyCleaner();
    }
}
