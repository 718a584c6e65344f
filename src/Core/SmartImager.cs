/*
 * Copies only the allocated clusters of an NTFS volume into a .limg file and writes them back
 * later. CreateImage opens the raw volume and walks its allocation bitmap chunk by chunk through
 * FSCTL_GET_VOLUME_BITMAP. It groups consecutive used clusters into runs and hands each finished
 * run to WriteRun, which appends the run's header and bytes. RestoreImage checks the magic and
 * skips the header, then locks and dismounts the target volume. It copies each run back to its
 * byte offset until the -1 terminator. Both sides share the Magic bytes, the Block buffer size and
 * the WriteI64/ReadI64 encoding.
 */
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;

namespace LCleanerGUI.Core;

/// <summary>
/// Imagerie rapide basée blocs utilisés (Partition-Clone-like) : lit le bitmap d'allocation
/// NTFS via FSCTL_GET_VOLUME_BITMAP, ne sauvegarde QUE les clusters utilisés.
/// Format .limg : [magic][clusterSize][totalClusters][totalBytes] puis runs [startCluster][countClusters][données], terminé par -1.
/// </summary>
public static class SmartImager
{
    /// <summary>
    /// All eight bytes are compared on restore, so the trailing version bytes must match as well as
    /// the letters.
    /// </summary>
    static readonly byte[] Magic = { (byte)'L', (byte)'C', (byte)'I', (byte)'M', (byte)'G', 1, 0, 0 };
    /// <summary>
    /// Copy buffer size in both directions; larger runs move in several chunks, e.g. a 10 MiB run
    /// as 4, 4 and 2 MiB.
    /// </summary>
    const int Block = 4 * 1024 * 1024;

    /// <summary>
    /// Byte-array overload, used for the bitmap query where both buffers are managed arrays.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, uint inSize,
        byte[]? outBuf, uint outSize, out uint ret, nint ov);
    /// <summary>
    /// Pointer overload, used for the lock, dismount and unlock controls, which pass no buffers.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint inBuf, uint inSize,
        nint outBuf, uint outSize, out uint ret, nint ov);

    const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;
    const uint FSCTL_LOCK_VOLUME = 0x00090018;
    const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
    const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
    const int ERROR_MORE_DATA = 234;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetDiskFreeSpace(string root, out uint spc, out uint bps, out uint freeCl, out uint totalCl);

    public static bool IsSmartImage(string path) => path.EndsWith(".limg", StringComparison.OrdinalIgnoreCase);

    /// <summary>Crée l'image intelligente. Retourne le nb d'octets de données sauvegardés.</summary>
    public static long CreateImage(string volumeLetter, string destFile,
        Action<long, long>? progress, CancellationToken ct)
    {
        // Accepts "E", "E:" or "E:\" and reduces each to "E" for building the root and device
        // paths.
        string l = volumeLetter.TrimEnd('\\', ':');
        if (!GetDiskFreeSpace(l + ":\\", out uint spc, out uint bps, out _, out uint total))
            throw new IOException("Volume illisible pour l'image intelligente (utilise l'image complète).");
        // Sectors per cluster times bytes per sector, e.g. 8 × 512 = 4096.
        long clusterSize = (long)spc * bps;
        if (clusterSize <= 0) throw new IOException("Taille de cluster invalide.");
        // Size covered by the bitmap, e.g. 1,000,000 clusters × 4096 = 4,096,000,000 bytes.
        // RestoreImage does not use it.
        long volBytes = total * clusterSize;

        // This one raw handle serves both the bitmap queries and the cluster reads.
        using var vol = new FileStream(@"\\.\" + l + ":", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var img = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None);
        // RestoreImage reads the header in this same order: magic, cluster size, cluster count,
        // byte count.
        img.Write(Magic, 0, 8);
        WriteI64(img, clusterSize);
        WriteI64(img, total);
        WriteI64(img, volBytes);

        // The first 16 bytes hold the starting LCN and bit count, followed by 256 KiB of bitmap,
        // which covers 2,097,152 clusters per call.
        var outBuf = new byte[0x40000 + 16];
        var inBuf = new byte[8];
        var data = new byte[Block];
        long cluster = 0;
        // runStart is -1 while no run is open. An open run carries over between bitmap calls, so a
        // run that spans two chunks stays one run.
        long runStart = -1, runLen = 0, written = 0;

        while (cluster < total)
        {
            ct.ThrowIfCancellationRequested();
            // The input buffer holds the LCN where the next bitmap chunk should start.
            BitConverter.TryWriteBytes(inBuf.AsSpan(0, 8), cluster);
            bool ok = DeviceIoControl(vol.SafeFileHandle, FSCTL_GET_VOLUME_BITMAP, inBuf, 8,
                outBuf, (uint)outBuf.Length, out _, 0);
            int err = Marshal.GetLastWin32Error();
            // ERROR_MORE_DATA means the buffer is full and more bits remain. Any other failure
            // fails the image, which would otherwise restore incompletely.
            if (!ok && err != ERROR_MORE_DATA)
                throw new IOException("Bitmap du volume illisible (erreur " + err + ").");

            long startLcn = BitConverter.ToInt64(outBuf, 0);
            long bits = BitConverter.ToInt64(outBuf, 8);
            // The returned bit count runs from startLcn to the volume end and can exceed what the
            // buffer holds, so only the bits actually present are scanned.
            long got = Math.Min(bits, (outBuf.Length - 16) * 8L);
            for (long i = 0; i < got; i++)
            {
                // Bit i sits in byte i/8 at position i%8, low bit first; e.g. i = 10 tests bit 2
                // of the second bitmap byte.
                bool used = (outBuf[16 + (int)(i >> 3)] & (1 << (int)(i & 7))) != 0;
                long lcn = startLcn + i;
                if (used)
                {
                    if (runStart < 0) { runStart = lcn; runLen = 1; }
                    else runLen++;
                }
                else if (runStart >= 0)
                {
                    // A free cluster closes the open run, e.g. bits 1,1,0 starting at LCN 100
                    // write run (100, 2).
                    written += WriteRun(vol, img, data, runStart, runLen, clusterSize);
                    runStart = -1; runLen = 0;
                }
            }
            // The next query resumes right after the last scanned cluster.
            cluster = startLcn + got;
            progress?.Invoke(Math.Min(cluster, total), total);
            // Stops only when the call succeeded and returned every remaining bit; after
            // ERROR_MORE_DATA the loop queries again.
            if (ok && got >= bits) break; // bitmap entièrement couvert
        }
        // A run still open at the volume end has no free cluster to close it, so it is flushed
        // here.
        if (runStart >= 0) written += WriteRun(vol, img, data, runStart, runLen, clusterSize);
        // RestoreImage stops reading at this marker.
        WriteI64(img, -1); // fin
        progress?.Invoke(total, total);
        return written;
    }

    /// <summary>
    /// Writes the run header, then streams count × clusterSize bytes from offset startCluster ×
    /// clusterSize. For example, run (100, 3) at 4096 bytes per cluster copies 12,288 bytes from
    /// offset 409,600. Returns that byte count for the caller's total.
    /// </summary>
    static long WriteRun(FileStream vol, FileStream img, byte[] data, long startCluster, long count, long clusterSize)
    {
        WriteI64(img, startCluster);
        WriteI64(img, count);
        long bytes = count * clusterSize;
        vol.Seek(startCluster * clusterSize, SeekOrigin.Begin);
        long rest = bytes;
        while (rest > 0)
        {
            int chunk = (int)Math.Min(data.Length, rest);
            vol.ReadExactly(data, 0, chunk);
            img.Write(data, 0, chunk);
            rest -= chunk;
        }
        return bytes;
    }

    /// <summary>Restaure une image .limg sur le volume cible (seuls les clusters sauvegardés sont réécrits).</summary>
    public static long RestoreImage(string imageFile, string volumeLetter,
        Action<long, long>? progress, CancellationToken ct)
    {
        string l = volumeLetter.TrimEnd('\\', ':');
        using var img = new FileStream(imageFile, FileMode.Open, FileAccess.Read);
        var magic = new byte[8];
        img.ReadExactly(magic, 0, 8);
        for (int i = 0; i < 8; i++) if (magic[i] != Magic[i]) throw new IOException("Image .limg invalide.");
        long clusterSize = ReadI64(img);
        // Read only to move past them.
        ReadI64(img); // total clusters
        ReadI64(img); // total bytes

        // The lock, dismount and unlock controls below are all issued on this handle.
        using var vol = new FileStream(@"\\.\" + l + ":", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Bloquer le volume pour écriture brute
        if (!DeviceIoControl(vol.SafeFileHandle, FSCTL_LOCK_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0))
            throw new IOException("Le volume cible est occupé (ferme les fichiers/explorateur ouverts dessus).");
        // The dismount result is not checked; only a failed lock aborts the restore.
        DeviceIoControl(vol.SafeFileHandle, FSCTL_DISMOUNT_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0);

        var data = new byte[Block];
        long written = 0;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                long lcn = ReadI64(img);
                // -1 is the terminator that CreateImage writes; a file cut short ends instead with
                // ReadExactly throwing.
                if (lcn == -1) break;
                long count = ReadI64(img);
                long bytes = count * clusterSize;
                // Each run is written back at the same byte offset it was read from.
                vol.Seek(lcn * clusterSize, SeekOrigin.Begin);
                long rest = bytes;
                while (rest > 0)
                {
                    int chunk = (int)Math.Min(data.Length, rest);
                    img.ReadExactly(data, 0, chunk);
                    vol.Write(data, 0, chunk);
                    rest -= chunk;
                    written += chunk;
                    // Only the saved clusters are written, so progress is the share of the image
                    // read.
                    progress?.Invoke(img.Position, img.Length);
                }
            }
            vol.Flush();
        }
        finally
        {
            // Runs on success, cancellation or failure, so the lock is released in every case.
            DeviceIoControl(vol.SafeFileHandle, FSCTL_UNLOCK_VOLUME, nint.Zero, 0, nint.Zero, 0, out _, 0);
        }
        return written;
    }

    /// <summary>
    /// Uses BitConverter's machine byte order; ReadI64 decodes the same layout.
    /// </summary>
    static void WriteI64(Stream s, long v)
    {
        Span<byte> b = stackalloc byte[8];
        BitConverter.TryWriteBytes(b, v);
        s.Write(b);
    }
    static long ReadI64(Stream s)
    {
        Span<byte> b = stackalloc byte[8];
        // Throws at end of stream rather than returning a partial value.
        s.ReadExactly(b);
        return BitConverter.ToInt64(b);
    }
}
