// SKELETON: placeholder so the build links; replace with the real implementation.
using System.Collections.ObjectModel;
namespace LCleanerGUI.ViewModels;
public class PrivacyViewModel : ViewModelBase
{
    public bool IsBusy { get; set; }
    public string TotalSizeText { get; set; } = "";
    public ObservableCollection<CleanItemVM> Items { get; } = new();
    public string Status { get; set; } = "";
    public Task ScanAsync() => Task.CompletedTask;
    public Task CleanAsync() => Task.CompletedTask;
}
