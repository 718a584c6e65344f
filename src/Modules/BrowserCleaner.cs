using LCleanerGUI.Core;

namespace LCleanerGUI.Modules;

/// <summary>
/// Browser cleaner — caches only: cookies, history and sessions are never touched.
/// </summary>
public class BrowserCleaner : ICleanModule
{
    public string Name => "Navigateurs";
    public string Icon => "🌐";
    public string Description => "Caches des navigateurs (sans cookies ni historique)";

    public Task<ScanResult> ScanAsync(IProgress<string>? progress = null)
    {
        var result = new ScanResult { Category = Name, Icon = Icon };

        // Each platform has its own set of locations. Nothing from the other platform is scanned.
        if (FileHelper.IsWindows)
        {
            var local = FileHelper.LocalAppData();
            var roaming = FileHelper.RoamingAppData();
            (string profile, string name)[] chromium =
            [
                (Path.Combine(local, "Google", "Chrome", "User Data", "Default"), "Google Chrome"),
                (Path.Combine(local, "Microsoft", "Edge", "User Data", "Default"), "Microsoft Edge"),
                (Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data", "Default"), "Brave")
            ];
            // Only each browser's Default profile folder is scanned. A browser that is not
            // installed adds nothing, because AddDirectory skips missing folders.
            foreach (var (profile, name) in chromium)
            {
                progress?.Report($"{name}...");
                CleanLocations.AddDirectory(result, Path.Combine(profile, "Cache"), $"{name} — Cache");
                CleanLocations.AddDirectory(result, Path.Combine(profile, "Code Cache"), $"{name} — Cache JS");
                CleanLocations.AddDirectory(result, Path.Combine(profile, "GPUCache"), $"{name} — Cache GPU");
            }
            progress?.Report("Opera...");
            // Opera keeps its cache under Local; older setups put it under Roaming.
            CleanLocations.AddDirectory(result, Path.Combine(local, "Opera Software", "Opera Stable", "Cache"), "Opera — Cache");
            // Both Opera locations are added when both exist, each as its own item.
            CleanLocations.AddDirectory(result, Path.Combine(roaming, "Opera Software", "Opera Stable", "Cache"), "Opera — Cache");
            progress?.Report("Firefox...");
            ScanFirefoxProfiles(result, Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"));
            // Firefox on Windows can hold profile folders under both Roaming and Local, so both
            // are searched.
            ScanFirefoxProfiles(result, Path.Combine(local, "Mozilla", "Firefox", "Profiles"));
        }
        else
        {
            var home = FileHelper.HomeDir();
            var cache = Path.Combine(home, ".cache");
            progress?.Report("Firefox...");
            // The cache under ~/.cache and the profiles' cache2 folders are separate items. A path
            // reached twice is listed once.
            CleanLocations.AddDirectory(result, Path.Combine(cache, "mozilla", "firefox"), "Firefox — Cache");
            ScanFirefoxProfiles(result, Path.Combine(home, ".mozilla", "firefox"));
            progress?.Report("Chrome, Chromium, Brave...");
            CleanLocations.AddDirectory(result, Path.Combine(cache, "google-chrome"), "Google Chrome — Cache");
            CleanLocations.AddDirectory(result, Path.Combine(cache, "chromium"), "Chromium — Cache");
            CleanLocations.AddDirectory(result, Path.Combine(cache, "BraveSoftware"), "Brave — Cache");
        }

        return Task.FromResult(result);
    }

    /// <summary>Every profile folder's cache2, the only cache Firefox keeps beside the profile's data.</summary>
    private static void ScanFirefoxProfiles(ScanResult result, string profilesDir)
    {
        string[] profiles;
        // A missing Profiles folder adds nothing.
        try { profiles = Directory.GetDirectories(profilesDir); } catch { return; }
        foreach (var profile in profiles)
            CleanLocations.AddDirectory(result, Path.Combine(profile, "cache2"), "Firefox — Cache");
    }

    public Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null)
        => CleanLocations.CleanSelected(result, progress);
}
