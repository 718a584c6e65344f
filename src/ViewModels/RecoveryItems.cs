using Avalonia.Media.Imaging;

namespace LCleanerGUI.ViewModels;

/// <summary>A volume or whole disk offered in a drive list (recovery, disk image, repair).</summary>
public class DriveOpt
{
    public string Letter { get; set; } = "";
    public string DevicePath { get; set; } = "";
    public long Size { get; set; }
    public string Display { get; set; } = "";
}

/// <summary>One item of the Windows recycle bin.</summary>
public class TrashItemVM : ViewModelBase
{
    private bool _selected;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public string Name { get; set; } = "";
    public string OriginalLocation { get; set; } = "";
    public string DateText { get; set; } = "";
    public string SizeText { get; set; } = "";
    /// <summary>The shell's FolderItem, kept to invoke its restore verb.</summary>
    public object? ComItem { get; set; }
}

/// <summary>A file the carver recovered; Thumb arrives later for images.</summary>
public class RecoveredFileVM : ViewModelBase
{
    public string Name { get; set; } = "";
    public string TypeText { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string Path { get; set; } = "";
    public string Ext { get; set; } = "";
    public string Category { get; set; } = "";

    private Bitmap? _thumb;
    public Bitmap? Thumb
    {
        get => _thumb;
        set { if (Set(ref _thumb, value)) OnPropertyChanged(nameof(HasThumb)); }
    }
    public bool HasThumb => _thumb != null;
}
