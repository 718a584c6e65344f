/*
 * View models for duplicate-file results. DuplicateGroupVM carries a group's hash, wasted bytes
 * and its DuplicateFileVM entries. Each file carries its paths, size and a Selected flag that
 * raises change notice through Set for binding.
 */
using Avalonia.Threading;
using LCleanerGUI.Core;
using System.Collections.ObjectModel;

namespace LCleanerGUI.ViewModels;

/// <summary>Un groupe de fichiers dupliqués (même contenu, même taille).</summary>
public class DuplicateGroupVM : ViewModelBase
{
    public string Hash { get; set; } = "";
    public long WastedSize { get; set; }
    public string SizeText { get; set; } = "";
    /// <summary>
    /// Formatted on each read; WastedSize is a plain property, so changing it raises no notice for
    /// this text.
    /// </summary>
    public string WastedText => FileHelper.FormatSize(WastedSize);
    public ObservableCollection<DuplicateFileVM> Files { get; } = new();
}

/// <summary>Un fichier à l'intérieur d'un groupe de doublons.</summary>
public class DuplicateFileVM : ViewModelBase
{
    public string Path { get; set; } = "";
    public string ShortPath { get; set; } = "";
    public long Size { get; set; }
    public string SizeText { get; set; } = "";
    private bool _selected;
    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }
}
