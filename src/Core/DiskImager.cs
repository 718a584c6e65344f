using System.IO.Compression;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LCleanerGUI.Core;

/// <summary>
/// Full images of a volume (.img, or .img.gz when compressed): every sector is copied whatever
/// the file system, unlike SmartImager which keeps only the used NTFS clusters. Raw volume
/// access (\\.\X:) exists on Windows only.
/// </summary>
public static class DiskImager
{
    const int Block = 4 * 1024 * 1024;
    const uint FSCTL_LOCK_VOLUME = 0x00090018;
    const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
    const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint inBuf, uint inSize,
        nint outBuf, uint outSize, out uint ret, nint ov);

    /// <summary>Copies the first volumeSize bytes of the volume into destFile (gzip when
    /// compress) and returns the bytes read. A cancelled or failed image is deleted, so no
    /// truncated image is left to be restored later.</summary>
    public static long CreateImage(string volumeLetter, string destFile, long volumeSize, bool compress,
        Action<long, long>? progress, CancellationToken ct)
    {
        using var vol = OpenVolume(volumeLetter, FileAccess.Read);
        var file = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None);
        try
        {
            using (file)
            using (var dst = compress ? new GZipStream(file, CompressionLevel.Fastest) : (Stream)file)
                return Copy(vol, dst, volumeSize, progress, ct);
        }
        catch
        {
            File.Delete(destFile);
            throw;
        }
    }

    /// <summary>Writes the image (through gzip for .gz files) back onto the volume, locked and
    /// dismounted the way SmartImager.RestoreImage does it, and returns the bytes written.</summary>
    public static long RestoreImage(string imageFile, string volumeLetter, long volumeSize,
        Action<long, long>? progress, CancellationToken ct)
    {
        using var vol = OpenVolume(volumeLetter, FileAccess.ReadWrite);
        using var file = new FileStream(imageFile, FileMode.Open, FileAccess.Read);
        bool gz = imageFile.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        // A plain image's size is known: refuse before anything is overwritten.
        if (!gz && file.Length > volumeSize) throw new IOException("L'image est plus grande que le volume cible.");
        using var src = gz ? new GZipStream(file, CompressionMode.Decompress) : (Stream)file;

        if (!DeviceIoControl(vol.SafeFileHandle, FSCTL_LOCK_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0))
            throw new IOException("Le volume cible est occupé (ferme les fichiers/explorateur ouverts dessus).");
        DeviceIoControl(vol.SafeFileHandle, FSCTL_DISMOUNT_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0);
        try
        {
            long written = Copy(src, vol, gz ? volumeSize : file.Length, progress, ct);
            // A compressed image only shows its real size once read: say so if it did not fit.
            if (gz && src.ReadByte() >= 0)
                throw new IOException("L'image est plus grande que le volume cible : sa fin n'a pas été écrite.");
            vol.Flush();
            return written;
        }
        finally
        {
            DeviceIoControl(vol.SafeFileHandle, FSCTL_UNLOCK_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0);
        }
    }

    /// <summary>Opens \\.\X: unbuffered, so every read and write goes straight to the device in
    /// whole sectors; off Windows raw volumes cannot be opened this way.</summary>
    static FileStream OpenVolume(string volumeLetter, FileAccess access)
    {
        if (!FileHelper.IsWindows)
            throw new PlatformNotSupportedException("L'image brute d'un volume nécessite Windows.");
        return new FileStream(@"\\.\" + volumeLetter.TrimEnd('\\', ':') + ":", FileMode.Open, access,
            FileShare.ReadWrite, bufferSize: 0);
    }

    /// <summary>Copies up to size bytes in full 4 MiB blocks (a gzip stream hands out smaller
    /// pieces, but a raw volume only takes whole sectors).</summary>
    static long Copy(Stream src, Stream dst, long size, Action<long, long>? progress, CancellationToken ct)
    {
        var buf = new byte[Block];
        long done = 0;
        while (done < size)
        {
            ct.ThrowIfCancellationRequested();
            int want = (int)Math.Min(Block, size - done);
            int n = src.ReadAtLeast(buf.AsSpan(0, want), want, throwOnEndOfStream: false);
            if (n == 0) break;
            dst.Write(buf, 0, n);
            done += n;
            progress?.Invoke(done, size);
        }
        return done;
    }
}
