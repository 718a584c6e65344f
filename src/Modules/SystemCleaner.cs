// SKELETON: placeholder so the build links; replace with the real implementation.
using LCleanerGUI.Core;
namespace LCleanerGUI.Modules;
public class SystemCleaner : ICleanModule
{
    public string Name => "SystemCleaner"; public string Icon => "●"; public string Description => "";
    public Task<ScanResult> ScanAsync(IProgress<string>? progress = null) => Task.FromResult(new ScanResult { Category = Name, Icon = Icon });
    public Task<(int Count, long Freed)> CleanAsync(ScanResult result, IProgress<string>? progress = null) => Task.FromResult((0, 0L));
}
