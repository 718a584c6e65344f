// SKELETON: placeholder so the build links; replace with the real implementation.
namespace LCleanerGUI.Core;
public static class DiskImager
{
    public static long CreateImage(string volumeLetter, string destFile, long volumeSize, bool compress, Action<long, long>? progress, CancellationToken ct) => throw new NotImplementedException();
    public static long RestoreImage(string imageFile, string volumeLetter, long volumeSize, Action<long, long>? progress, CancellationToken ct) => throw new NotImplementedException();
}
