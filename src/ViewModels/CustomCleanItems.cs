/*
 * Item types for a custom cleaning view: checkable items grouped under named categories, and rows
 * for found files. Each checked or selected flag starts true and raises a change notice through
 * Set, while the other fields are plain properties with no notice.
 */
using System.Collections.ObjectModel;
using LCleanerGUI.Core;
using LCleanerGUI.Modules;

namespace LCleanerGUI.ViewModels;

public class CleanCheckItem : ViewModelBase
{
    private bool _isChecked = true;
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    public string Label { get; set; } = "";
    public string Key { get; set; } = "";
}

public class CleanCheckCategory : ViewModelBase
{
    public ObservableCollection<CleanCheckItem> Items { get; } = new();
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
}

public class FoundFileVM : ViewModelBase
{
    private bool _selected = true;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public string Category { get; set; } = "";
    public string CategoryIcon { get; set; } = "";
    public string Description { get; set; } = "";
    public string Path { get; set; } = "";
    public string ActualPath { get; set; } = "";
    public string SizeText { get; set; } = "";
    /// <summary>
    /// Size and FileCount hold the raw numbers that sit beside their display text.
    /// </summary>
    public long Size { get; set; }
    public string FileCountText { get; set; } = "";
    public int FileCount { get; set; }
}
