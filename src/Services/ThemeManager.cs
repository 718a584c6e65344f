// SKELETON: placeholder so the build links; replace with the real implementation.
using Avalonia.Media;
namespace LCleanerGUI.Services;
public class ThemePreset { public string Key { get; set; } = ""; public string Name { get; set; } = ""; public IBrush? BackgroundBrush { get; set; } public IBrush? AccentBrush { get; set; } }
public static class ThemeManager
{
    public static bool Persist { get; set; } = true;
    public static void Apply(string key) { }
}
