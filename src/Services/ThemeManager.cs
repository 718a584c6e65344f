using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using LCleanerGUI.Core;

namespace LCleanerGUI.Services;

/// <summary>A ready-made theme as the Options page shows it: a swatch of its background and accent.</summary>
public sealed class ThemePreset
{
    public ThemePreset(string key, string name, string accent, string background, bool isDark)
    {
        Key = key;
        Name = name;
        Accent = Color.Parse(accent);
        Background = Color.Parse(background);
        IsDark = isDark;
        AccentBrush = new SolidColorBrush(Accent);
        BackgroundBrush = new SolidColorBrush(Background);
    }

    public string Key { get; }
    public string Name { get; }
    public Color Accent { get; }
    public Color Background { get; }
    public bool IsDark { get; }
    public IBrush AccentBrush { get; }
    public IBrush BackgroundBrush { get; }
}

/// <summary>
/// The application's colours. Every theme, preset or custom, is derived from two colours (accent and
/// background) and a light/dark flag, so a custom theme is as complete as the built-in ones. The
/// brushes go into Application.Resources under the keys the views use as DynamicResource, which
/// recolours open windows at once.
/// </summary>
public static class ThemeManager
{
    /// <summary>When false (screenshots), applying a theme does not overwrite the saved one.</summary>
    public static bool Persist { get; set; } = true;

    public static List<ThemePreset> Themes { get; } = new()
    {
        new("light", "Clair", "#007aff", "#f5f5f7", false),
        new("dark", "Sombre", "#0a84ff", "#1c1c1e", true),
        new("midnight", "Minuit", "#7d7aff", "#151a2d", true),
        new("sand", "Sable", "#b25000", "#f3eee4", false),
    };

    /// <summary>Applies the preset with this key (the light one when the key is unknown) and saves it.</summary>
    public static void Apply(string key)
    {
        var preset = Themes.FirstOrDefault(t => t.Key == key) ?? Themes[0];
        SetPalette(preset.Accent, preset.Background, preset.IsDark);
        if (Persist) Save(s => s.Theme = preset.Key);
    }

    /// <summary>Applies a theme derived from the chosen accent and background and saves it as "custom".</summary>
    public static void ApplyCustom(Color accent, Color background, bool isDark)
    {
        SetPalette(accent, background, isDark);
        if (Persist) Save(s =>
        {
            s.Theme = "custom";
            s.CustomAccent = Hex(accent);
            s.CustomBackground = Hex(background);
            s.CustomIsDark = isDark;
        });
    }

    /// <summary>Applies the saved theme at start, without writing it back.</summary>
    public static void ApplySaved()
    {
        var s = AppSettings.Load();
        if (s.Theme == "custom" && Color.TryParse(s.CustomAccent, out var accent) && Color.TryParse(s.CustomBackground, out var bg))
        {
            SetPalette(accent, bg, s.CustomIsDark);
            return;
        }
        var preset = Themes.FirstOrDefault(t => t.Key == s.Theme) ?? Themes[0];
        SetPalette(preset.Accent, preset.Background, preset.IsDark);
    }

    /// <summary>The whole palette for one accent, background and mode, by resource key.</summary>
    static Dictionary<string, Color> Palette(Color accent, Color bg, bool isDark)
    {
        var fg = Color.Parse(isDark ? "#f5f5f7" : "#1d1d1f");
        // Status colours: the view models' light-mode values, and brighter ones that stay legible on dark.
        var success = Color.Parse(isDark ? "#30d158" : "#248a3d");
        var warning = Color.Parse(isDark ? "#ff9f0a" : "#c25100");
        var danger = Color.Parse(isDark ? "#ff453a" : "#d70015");
        // Cards sit above the background: a little lighter on dark, nearly white on light.
        var surface = Mix(bg, Colors.White, isDark ? 0.07 : 0.8);
        var sidebar = Mix(bg, fg, isDark ? 0.03 : 0.025);
        var shade = isDark ? Colors.White : Colors.Black;
        return new()
        {
            ["Bg"] = bg,
            ["Sidebar"] = sidebar,
            ["Surface"] = surface,
            ["Surface2"] = Mix(surface, fg, 0.03),
            ["Sunken"] = Mix(bg, fg, isDark ? 0.12 : 0.06),
            ["Hover"] = Mix(surface, fg, isDark ? 0.06 : 0.035),
            ["NavHover"] = Mix(sidebar, fg, isDark ? 0.08 : 0.06),
            ["Border"] = Mix(bg, fg, isDark ? 0.14 : 0.09),
            ["BorderStrong"] = Mix(bg, fg, isDark ? 0.28 : 0.2),
            ["Text"] = fg,
            ["TextSec"] = Mix(fg, bg, 0.18),
            ["TextSec2"] = Mix(fg, bg, 0.3),
            ["TextMuted"] = Mix(fg, bg, 0.46),
            ["TextMut2"] = Mix(fg, bg, 0.4),
            ["Accent"] = accent,
            ["AccentHover"] = Mix(accent, shade, 0.12),
            ["AccentDim"] = Mix(surface, accent, isDark ? 0.45 : 0.35),
            ["AccentTint"] = Mix(surface, accent, isDark ? 0.18 : 0.1),
            ["OnAccent"] = Luminance(accent) > 0.6 ? Color.Parse("#1d1d1f") : Colors.White,
            ["Success"] = success,
            ["SuccessTint"] = Mix(surface, success, isDark ? 0.16 : 0.09),
            ["SuccessBorder"] = Mix(surface, success, isDark ? 0.4 : 0.3),
            ["Warning"] = warning,
            ["WarningHover"] = Mix(warning, shade, 0.15),
            ["WarningTint"] = Mix(surface, warning, isDark ? 0.16 : 0.09),
            ["WarningBorder"] = Mix(surface, warning, isDark ? 0.4 : 0.3),
            ["Danger"] = danger,
            ["DangerHover"] = Mix(danger, shade, 0.12),
            ["DangerTint"] = Mix(surface, danger, isDark ? 0.16 : 0.08),
            ["DangerBorder"] = Mix(surface, danger, isDark ? 0.45 : 0.3),
        };
    }

    static void SetPalette(Color accent, Color bg, bool isDark)
    {
        if (Application.Current is not { } app) return;
        var res = app.Resources;
        // A new brush per key raises the resource change every DynamicResource listens to.
        foreach (var (key, color) in Palette(accent, bg, isDark))
            res[key] = new SolidColorBrush(color);
        app.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
        // Fluent's own controls (check boxes, switches, progress bars, selections) take the accent too.
        if (app.Styles.OfType<FluentTheme>().FirstOrDefault() is { } fluent)
            foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            {
                if (!fluent.Palettes.TryGetValue(variant, out var palette))
                    fluent.Palettes[variant] = palette = new ColorPaletteResources();
                palette.Accent = accent;
            }
    }

    static void Save(Action<AppSettings> change)
    {
        var s = AppSettings.Load();
        change(s);
        // An unwritable data folder only costs remembering the theme; it is applied all the same.
        try { s.Save(); } catch { }
    }

    static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
}
