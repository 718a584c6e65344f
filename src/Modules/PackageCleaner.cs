using LCleanerGUI.Core;

namespace LCleanerGUI.Modules;

/// <summary>
/// Package cleaner — download caches of the package managers; each tool fetches again what it needs.
/// </summary>
public class PackageCleaner : ICleanModule
{
    public string Name => "Paquets de développement";
    public string Icon => "📦";
    public string Description => "Caches npm, Yarn, pip, Cargo, NuGet, Go, Gradle, Maven";

    public Task<ScanResult> ScanAsync(IProgress<string>? progress = null)
    {
        var result = new ScanResult { Category = Name, Icon = Icon };
        // The home folder holds tool caches on both platforms, e.g. Cargo, Go, Gradle and Maven.
        var home = FileHelper.HomeDir();

        // Each platform has its own set of locations. Nothing from the other platform is scanned.
        (string path, string desc)[] caches;
        if (FileHelper.IsWindows)
        {
            var local = FileHelper.LocalAppData();
            var roaming = FileHelper.RoamingAppData();
            // Local and Roaming variants are both listed. Only those that exist and hold bytes
            // become items.
            caches =
            [
                (Path.Combine(local, "npm-cache"), "npm — Cache"),
                (Path.Combine(roaming, "npm-cache"), "npm — Cache"),
                (Path.Combine(local, "Yarn", "Berry", "cache"), "Yarn — Cache"),
                (Path.Combine(local, "Yarn", "Cache"), "Yarn — Cache"),
                (Path.Combine(local, "pnpm", "store"), "pnpm — Store"),
                (Path.Combine(local, "pip", "cache"), "pip — Cache"),
                (Path.Combine(home, ".cargo", "registry", "cache"), "Cargo — Cache du registre"),
                (Path.Combine(home, ".cargo", "git"), "Cargo — Cache Git"),
                // The HTTP cache only: the global packages folder (~\.nuget\packages) is what builds use.
                (Path.Combine(local, "NuGet", "v3-cache"), "NuGet — Cache HTTP"),
                (Path.Combine(local, "NuGet", "http-cache"), "NuGet — Cache HTTP"),
                (Path.Combine(home, "go", "pkg", "mod", "cache"), "Go — Cache des modules"),
                (Path.Combine(local, "Composer"), "Composer — Cache"),
                (Path.Combine(roaming, "Composer", "cache"), "Composer — Cache"),
                (Path.Combine(home, ".gradle", "caches"), "Gradle — Caches"),
                (Path.Combine(home, ".m2", "repository"), "Maven — Dépôt local")
            ];
        }
        else
        {
            var cache = Path.Combine(home, ".cache");
            caches =
            [
                (Path.Combine(home, ".npm", "_cacache"), "npm — Cache"),
                (Path.Combine(cache, "yarn"), "Yarn — Cache"),
                (Path.Combine(home, ".yarn", "berry", "cache"), "Yarn — Cache"),
                (Path.Combine(cache, "pip"), "pip — Cache"),
                (Path.Combine(home, ".cargo", "registry", "cache"), "Cargo — Cache du registre"),
                (Path.Combine(home, ".cargo", "git"), "Cargo — Cache Git"),
                (Path.Combine(home, "go", "pkg", "mod", "cache"), "Go — Cache des modules"),
                // The HTTP cache only: the global packages folder (~/.nuget/packages) is what builds use.
                (Path.Combine(home, ".local", "share", "NuGet", "http-cache"), "NuGet — Cache HTTP"),
                (Path.Combine(home, ".local", "share", "NuGet", "v3-cache"), "NuGet — Cache HTTP"),
                (Path.Combine(home, ".gradle", "caches"), "Gradle — Caches"),
                (Path.Combine(home, ".m2", "repository"), "Maven — Dépôt local")
            ];
        }

        // Descriptions repeat across paths; each existing path is still its own item.
        foreach (var (path, desc) in caches)
        {
            // Progress is reported before measuring, since sizing a large cache can take a while.
            progress?.Report(desc + "...");
            CleanLocations.AddDirectory(result, path, desc);
        }

        return Task.FromResult(result);
    }

    public Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null)
        => CleanLocations.CleanSelected(result, progress);
}
