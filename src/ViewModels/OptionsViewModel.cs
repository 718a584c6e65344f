// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
using Avalonia.Media;
using LCleanerGUI.Services;
namespace LCleanerGUI.ViewModels;
public class OptionsViewModel : ViewModelBase
{
    public bool StartWithWindows { get; set; } public bool CustomIsDark { get; set; } public bool CanRelaunchAsAdmin { get; set; } public bool CanCheckUpdates { get; set; } public bool UpdateAvailable { get; set; } public bool HasUpdateMessage { get; set; } public bool HasSavedMessage { get; set; }
    public string LogFolder { get; set; } = ""; public string AdminStatusText { get; set; } = ""; public string VersionText { get; set; } = ""; public string UpdateMessage { get; set; } = ""; public string SavedMessage { get; set; } = "";
    public Color CustomAccent { get; set; } public Color CustomBackground { get; set; }
    public List<ThemePreset> Themes { get; } = new(); public List<string> Languages { get; } = new(); public int SelectedLanguageIndex { get; set; }
    public Task SaveAsync() => Task.CompletedTask; public void ApplyCustomTheme() { } public void RelaunchAsAdmin() { } public Task CheckUpdatesAsync() => Task.CompletedTask; public Task InstallUpdateAsync() => Task.CompletedTask;
}
