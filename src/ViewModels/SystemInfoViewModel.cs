// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
using Avalonia.Media;
namespace LCleanerGUI.ViewModels;
public class DiskVM { public string Name { get; set; } = ""; public IBrush? BarBrush { get; set; } public double BarWidth { get; set; } public double Percent { get; set; } public string Used { get; set; } = ""; public string Free { get; set; } = ""; public string Total { get; set; } = ""; }
public class ProcessVM { public int Pid { get; set; } public string User { get; set; } = ""; public string Cpu { get; set; } = ""; public string Memory { get; set; } = ""; public string Command { get; set; } = ""; }
public class SystemInfoViewModel : ViewModelBase
{
    public string OsName { get; set; } = ""; public string Kernel { get; set; } = ""; public string HostName { get; set; } = ""; public string Uptime { get; set; } = ""; public string CpuModel { get; set; } = "";
    public string RamUsed { get; set; } = ""; public string RamTotal { get; set; } = ""; public string RamFree { get; set; } = "";
    public IBrush? RamBarBrush { get; set; } public double RamBarWidth { get; set; } public double RamPercent { get; set; } public int CpuCores { get; set; }
    public ObservableCollection<DiskVM> Disks { get; } = new(); public ObservableCollection<ProcessVM> Processes { get; } = new();
}
