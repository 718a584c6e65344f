// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
namespace LCleanerGUI.ViewModels;
public class UpdateItemVM { public string Name { get; set; } = ""; public string Id { get; set; } = ""; public string VersionText { get; set; } = ""; }
public class UpdaterViewModel : ViewModelBase
{
    public bool CanAct { get; set; } public bool HasUpdates { get; set; } public bool Empty { get; set; } public string Status { get; set; } = "";
    public ObservableCollection<UpdateItemVM> Updates { get; } = new();
    public Task RefreshAsync() => Task.CompletedTask; public void UpdateAll() { } public void UpdateOne(UpdateItemVM item) { }
}
