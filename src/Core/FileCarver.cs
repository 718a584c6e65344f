// SKELETON: placeholder so the build links; replace with the real implementation.
namespace LCleanerGUI.Core;
public static class FileCarver
{
    public sealed record Found(string Path, string Ext, long Size);
    public static void Scan(string devicePath, string destFolder, long totalBytes, Action<long, long, int> onProgress, Action<Found> onFound, CancellationToken ct, int progressEveryBlocks, long scanLimitBytes) => throw new NotImplementedException();
}
