// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
using Avalonia.Media;
namespace LCleanerGUI.ViewModels;
public class StartupEntryVM { public string Name { get; set; } = ""; public string Command { get; set; } = ""; public string Location { get; set; } = ""; public string Impact { get; set; } = ""; public IBrush? ImpactBrush { get; set; } public bool IsEnabled { get; set; } }
public class StartupViewModel : ViewModelBase
{
    public bool IsBusy { get; set; } public ObservableCollection<StartupEntryVM> Entries { get; } = new(); public string StatusText { get; set; } = "";
    public Task LoadAsync() => Task.CompletedTask; public Task RemoveEntryAsync(StartupEntryVM e) => Task.CompletedTask;
}
