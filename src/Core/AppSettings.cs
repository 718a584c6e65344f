using System.Text.Json;

namespace LCleanerGUI.Core;

/// <summary>
/// The user's settings, kept as plain JSON in the program's data folder (settings.json): read at
/// start, written by the Options page and the theme manager.
/// </summary>
public class AppSettings
{
    /// <summary>The program's data folder, under LocalAppData (~/.local/share elsewhere).</summary>
    public static string DataDir => Path.Combine(FileHelper.LocalAppData(), "LCleaner");
    static string FilePath => Path.Combine(DataDir, "settings.json");

    public string Theme { get; set; } = "light";
    public string CustomAccent { get; set; } = "#007aff";
    public string CustomBackground { get; set; } = "#f5f5f7";
    public bool CustomIsDark { get; set; }
    public bool StartWithWindows { get; set; }
    public string Language { get; set; } = "fr";
    /// <summary>Where the cleaning-run history is written; the data folder unless the user chose another.</summary>
    public string LogFolder { get; set; } = "";

    /// <summary>The saved settings, or the defaults when there are none or the file is unreadable.</summary>
    public static AppSettings Load()
    {
        AppSettings? s = null;
        try { if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)); } catch { }
        s ??= new AppSettings();
        if (string.IsNullOrWhiteSpace(s.LogFolder)) s.LogFolder = DataDir;
        return s;
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
