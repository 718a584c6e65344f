// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
namespace LCleanerGUI.ViewModels;
public class RepairViewModel : ViewModelBase
{
    public ObservableCollection<DriveOpt> Drives { get; } = new(); public int SelectedIndex { get; set; } public bool BusyNow { get; set; } public string Status { get; set; } = "";
    public List<string> Filesystems { get; } = new(); public int FsIndex { get; set; } public string VolumeLabel { get; set; } = ""; public bool ConfirmFormat { get; set; }
    public ObservableCollection<DriveOpt> RawDisks { get; } = new(); public int RawIndex { get; set; } public bool ConfirmRebuild { get; set; }
    public void Diagnose() { } public void Repair() { } public void FormatRecovery() { } public void RebuildRaw() { }
}
