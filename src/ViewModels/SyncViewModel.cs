// SKELETON: placeholder so the build links; replace with the real implementation.
namespace LCleanerGUI.ViewModels;
public class SyncViewModel : ViewModelBase
{
    public string Source { get; set; } = ""; public string Dest { get; set; } = ""; public bool Mirror { get; set; } public bool CanRun { get; set; } public bool IsRunning { get; set; } public bool ShowProgress { get; set; } public double Progress { get; set; } public string Status { get; set; } = "";
    public Task RunAsync() => Task.CompletedTask; public void Cancel() { }
}
