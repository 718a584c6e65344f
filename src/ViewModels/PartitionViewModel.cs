// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
namespace LCleanerGUI.ViewModels;
public class PhysicalDiskVM { public string Model { get; set; } = ""; public int Number { get; set; } public string BusType { get; set; } = ""; public string MediaType { get; set; } = ""; public string SizeText { get; set; } = ""; public string Health { get; set; } = ""; }
public class VolumeVM { public string Title { get; set; } = ""; public string Subtitle { get; set; } = ""; public string UsageText { get; set; } = ""; public double UsedPercent { get; set; } }
public class PartitionViewModel : ViewModelBase
{
    public bool HasStatus { get; set; } public string StatusText { get; set; } = ""; public bool HasDisks { get; set; }
    public ObservableCollection<PhysicalDiskVM> Disks { get; } = new(); public ObservableCollection<VolumeVM> Volumes { get; } = new();
    public void OpenDiskManagement() { } public Task RefreshAsync() => Task.CompletedTask; public void Analyze(VolumeVM v) { } public void Optimize(VolumeVM v) { } public void Explore(VolumeVM v) { }
}
