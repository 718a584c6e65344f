// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
namespace LCleanerGUI.ViewModels;
public class InstalledAppVM { public string DisplayName { get; set; } = ""; public string Publisher { get; set; } = ""; public string SizeText { get; set; } = ""; public string Version { get; set; } = ""; public string InstallDate { get; set; } = ""; }
public class UninstallViewModel : ViewModelBase
{
    public string SearchText { get; set; } = ""; public List<string> SortOptions { get; } = new(); public int SortIndex { get; set; } public bool IsBusy { get; set; } public string CountText { get; set; } = "";
    public ObservableCollection<InstalledAppVM> FilteredApps { get; } = new(); public string StatusText { get; set; } = "";
    public Task LoadAsync() => Task.CompletedTask; public void Uninstall(InstalledAppVM app) { }
}
