namespace LCleanerGUI.Core;

public enum CleanItemType { File, Directory, Command }

/// <summary>One location a module found: what it is, where, how big, and whether to clean it.</summary>
public class CleanItem
{
    public string Path { get; set; } = "";
    public string Description { get; set; } = "";
    public long Size { get; set; }
    public CleanItemType Type { get; set; }
    /// <summary>Every item found is cleaned unless the user unticks it.</summary>
    public bool Selected { get; set; } = true;
}

/// <summary>A cleaning module: scans its locations, then cleans the selected items.</summary>
public interface ICleanModule
{
    string Name { get; }
    string Icon { get; }
    string Description { get; }
    Task<ScanResult> ScanAsync(IProgress<string>? progress = null);
    Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null);
}

/// <summary>What a scheduled clean covers.</summary>
[Flags]
public enum CleanScope
{
    None = 0,
    System = 1,
    Browsers = 2,
    Packages = 4,
    Privacy = 8
}

public enum IssueSeverity { Low, Medium, High }
