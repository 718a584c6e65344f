using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace LCleanerGUI.Core;

/// <summary>
/// Signature-based recovery: reads a raw device (or a disk image file) from its first byte and
/// rebuilds every file whose header it recognises, ending each one where its own format says it
/// ends. Needs no file system, so it works after deletion, quick format or on a RAW volume.
/// </summary>
public static class FileCarver
{
    public sealed record Found(string Path, string Ext, long Size);

    readonly record struct Hit(string Ext, long Start, long Length);

    const long MiB = 1L << 20;
    /// <summary>Bytes per disk read. Reads start on a 4096-byte boundary and span whole 512-byte
    /// sectors, because raw Windows volumes only accept whole sectors (512 or 4096 bytes).</summary>
    const int Block = 1 << 20;

    /// <summary>The first byte of every signature below, so the scan skips everything else at
    /// vector speed.</summary>
    static readonly SearchValues<byte> FirstBytes = SearchValues.Create(
        [0xFF, 0x89, (byte)'G', (byte)'B', (byte)'I', (byte)'M', (byte)'%', (byte)'P', (byte)'R', (byte)'7', (byte)'f']);

    /// <summary>What may follow a %%EOF inside the same PDF: an incremental update's objects or
    /// a linearized file's next section.</summary>
    static readonly Regex PdfGoesOn = new(@"^\s*(xref|\d+\s+\d+\s+obj)");

    static readonly HashSet<string> Mp4Boxes =
        ["ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta", "pdin", "moof", "mfra", "styp", "sidx", "udta"];

    /// <summary>MPEG audio bitrates in kbit/s for index 1-14: MPEG-1 layers I, II, III, then
    /// MPEG-2/2.5 layer I, then MPEG-2/2.5 layers II and III.</summary>
    static readonly int[,] Kbps =
    {
        { 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
        { 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
        { 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
        { 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
        { 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
    };

    /// <summary>
    /// Scans devicePath from offset 0 up to scanLimitBytes (0 = the whole medium) and writes each
    /// recovered file into destFolder as recup_NNNNN.ext, never over an existing file. totalBytes
    /// is the size of the medium: no read goes past it. A file that starts before the limit is
    /// read to its end; bytes inside a recovered file are not searched again, so an embedded
    /// thumbnail or an archived photo does not come out twice. onProgress gets (bytes scanned,
    /// bytes to scan, files found) at most once per progressIntervalMs and once at the end.
    /// Throws OperationCanceledException when ct fires.
    /// </summary>
    public static void Scan(string devicePath, string destFolder, long totalBytes,
        Action<long, long, int> onProgress, Action<Found> onFound, CancellationToken ct,
        int progressIntervalMs, long scanLimitBytes)
    {
        Directory.CreateDirectory(destFolder);
        using var src = new Source(devicePath, totalBytes, ct);
        long scanEnd = scanLimitBytes > 0 ? scanLimitBytes : long.MaxValue;
        if (totalBytes > 0) scanEnd = Math.Min(scanEnd, totalBytes);
        // The medium's size is the progress total (the range scanned when it is unknown).
        long total = totalBytes > 0 ? totalBytes : scanEnd == long.MaxValue ? 0 : scanEnd;
        long pos = 0, lastEnd = 0, lastReport = 0;
        int found = 0, number = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            while (pos < scanEnd)
            {
                var span = src.Peek(pos);
                if (span.IsEmpty) break;
                int room = (int)Math.Min(span.Length, scanEnd - pos);
                int k = span[..room].IndexOfAny(FirstBytes);
                if (k < 0) pos += room;
                else if (Identify(src, pos + k, lastEnd) is { } hit)
                {
                    var path = NextName(destFolder, ref number, hit.Ext);
                    Copy(src, hit.Start, hit.Length, path);
                    found++;
                    onFound(new Found(path, hit.Ext, hit.Length));
                    pos = lastEnd = hit.Start + hit.Length;
                }
                else pos += k + 1;

                if (clock.ElapsedMilliseconds - lastReport >= progressIntervalMs)
                {
                    lastReport = clock.ElapsedMilliseconds;
                    onProgress(total > 0 ? Math.Min(pos, total) : pos, total, found);
                }
            }
        }
        finally
        {
            // Also on cancellation, so the page shows the count of files already written.
            onProgress(total > 0 ? Math.Min(pos, total) : pos, total, found);
        }
    }

    /// <summary>
    /// Checks the signature at `at` and walks the format to its end. Null when nothing valid
    /// starts here, when the file would run past the medium or its type's size cap, or when
    /// its start lies inside the previous recovered file (MP4 starts 4 bytes before "ftyp").
    /// </summary>
    static Hit? Identify(Source s, long at, long lastEnd)
    {
        var h = s.Peek(at, 16);
        (string ext, long start, long cap, bool alt) = h switch
        {
            [0xFF, 0xD8, 0xFF, ..] => ("jpg", at, 64 * MiB, false),
            [0xFF, var b, ..] when (b & 0xE0) == 0xE0 => ("mp3", at, 256 * MiB, false),
            [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] => ("png", at, 128 * MiB, false),
            _ when h.StartsWith("GIF87a"u8) || h.StartsWith("GIF89a"u8) => ("gif", at, 64 * MiB, false),
            _ when h.StartsWith("BM"u8) => ("bmp", at, 256 * MiB, false),
            _ when h.StartsWith("II*\0"u8) => ("tif", at, 512 * MiB, true),
            _ when h.StartsWith("MM\0*"u8) => ("tif", at, 512 * MiB, false),
            _ when h.StartsWith("ID3"u8) => ("mp3", at, 256 * MiB, true),
            _ when h.StartsWith("%PDF-"u8) => ("pdf", at, 128 * MiB, false),
            _ when h.StartsWith("PK\x03\x04"u8) => ("zip", at, 1024 * MiB, false),
            _ when h.StartsWith("Rar!\x1A\x07\x00"u8) => ("rar", at, 4096 * MiB, false),
            _ when h.StartsWith("Rar!\x1A\x07\x01\x00"u8) => ("rar", at, 4096 * MiB, true),
            _ when h.StartsWith("RIFF"u8) && h.Length >= 12 && h[8..12].SequenceEqual("WAVE"u8) => ("wav", at, 2048 * MiB, false),
            [(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C, ..] => ("7z", at, 4096 * MiB, false),
            _ when h.StartsWith("ftyp"u8) && at - 4 >= lastEnd => ("mp4", at - 4, 4096 * MiB, false),
            _ => ("", at, 0, false)
        };
        if (ext == "") return null;
        long len;
        try
        {
            len = ext switch
            {
                "jpg" => Jpeg(s, start, cap),
                "png" => Png(s, start, cap),
                "gif" => Gif(s, start, cap),
                "bmp" => Bmp(s, start),
                "tif" => Tiff(s, start, cap, alt),
                "pdf" => Pdf(s, start, cap),
                "zip" => Zip(s, start, cap),
                "rar" => alt ? Rar5(s, start, cap) : Rar4(s, start, cap),
                "7z" => SevenZip(s, start, cap),
                "mp3" => Mp3(s, start, cap, alt),
                "mp4" => Mp4(s, start, cap),
                "wav" => Wav(s, start),
                _ => -1
            };
        }
        catch (EndOfStreamException) { return null; }
        return len > 0 && len <= cap && s.Has(start + len - 1) ? new Hit(ext, start, len) : null;
    }

    /// <summary>Walks the header segments up to the start of scan (so a thumbnail's FFD9 inside
    /// APP1 is skipped), then the entropy-coded data to the FFD9 end marker, stepping over byte
    /// stuffing, restart markers and the extra tables and scans of a progressive JPEG.</summary>
    static long Jpeg(Source s, long p0, long max)
    {
        long p = p0 + 2, stop = p0 + max;
        while (true)
        {
            if (p >= stop) return -1;
            var h = s.Need(p, 4);
            if (h[0] != 0xFF) return -1;
            byte m = h[1];
            int len = h[2] << 8 | h[3];
            if (m == 0xFF) { p++; continue; }
            if (!JpegSegment(m) || len < 2) return -1;
            p += 2 + len;
            if (m == 0xDA) break;
        }
        while (true)
        {
            long f = s.Find(p, stop, [0xFF]);
            if (f < 0) return -1;
            byte m = s.U8(f + 1);
            if (m == 0x00 || m == 0xFF || (m >= 0xD0 && m <= 0xD7)) p = m == 0xFF ? f + 1 : f + 2;
            else if (m == 0xD9) return f + 2 - p0;
            else if (JpegSegment(m)) p = f + 2 + s.BE16(f + 2);
            else return -1;
        }
    }

    /// <summary>Markers followed by a length: SOFn, DHT, DAC, SOS, DQT, DRI, APPn, COM…</summary>
    static bool JpegSegment(byte m) => m >= 0xC0 && m <= 0xFE && m != 0xC8 && (m < 0xD0 || m > 0xD9);

    /// <summary>Chunk by chunk from IHDR to the end of IEND (length, type, data, CRC).</summary>
    static long Png(Source s, long p0, long max)
    {
        long p = p0 + 8;
        while (p - p0 < max)
        {
            long len = s.BE32(p);
            var type = s.Need(p + 4, 4);
            if (!IsId(type) || (p == p0 + 8) != type.SequenceEqual("IHDR"u8)) return -1;
            bool end = type.SequenceEqual("IEND"u8);
            p += 12 + len;
            if (end) return p - p0;
        }
        return -1;
    }

    /// <summary>Block by block (extensions, images and their sub-blocks) to the 0x3B trailer.</summary>
    static long Gif(Source s, long p0, long max)
    {
        long p = p0 + 13;
        byte flags = s.U8(p0 + 10);
        if ((flags & 0x80) != 0) p += 3 << ((flags & 7) + 1);
        while (p - p0 < max)
        {
            switch (s.U8(p))
            {
                case 0x3B: return p + 1 - p0;
                case 0x21: p = SubBlocks(s, p + 2, p0 + max); break;
                case 0x2C:
                    byte f = s.U8(p + 9);
                    p += 10;
                    if ((f & 0x80) != 0) p += 3 << ((f & 7) + 1);
                    p = SubBlocks(s, p + 1, p0 + max);
                    break;
                default: return -1;
            }
            if (p < 0) return -1;
        }
        return -1;
    }

    static long SubBlocks(Source s, long p, long stop)
    {
        while (p < stop)
        {
            int n = s.U8(p);
            p += 1 + n;
            if (n == 0) return p;
        }
        return -1;
    }

    /// <summary>The declared file size, once the header looks like a real bitmap.</summary>
    static long Bmp(Source s, long p0)
    {
        long size = s.LE32(p0 + 2), reserved = s.LE32(p0 + 6), offset = s.LE32(p0 + 10), dib = s.LE32(p0 + 14);
        int planes = s.LE16(p0 + (dib == 12 ? 22 : 26));
        bool ok = reserved == 0 && dib is 12 or 40 or 52 or 56 or 64 or 108 or 124
                  && planes == 1 && offset >= 14 + dib && offset < size;
        return ok ? size : -1;
    }

    /// <summary>RIFF length plus its 8-byte header, when a chunk id follows "WAVE".</summary>
    static long Wav(Source s, long p0)
    {
        long size = s.LE32(p0 + 4) + 8;
        return size >= 20 && IsId(s.Need(p0 + 12, 4)) ? size : -1;
    }

    /// <summary>
    /// Walks the IFD chain plus SubIFDs and the EXIF IFD; the file ends at the furthest byte any
    /// of them points to: the IFD itself, an out-of-line value, or a strip or tile.
    /// </summary>
    static long Tiff(Source s, long p0, long max, bool le)
    {
        long U32(long p) => le ? s.LE32(p) : s.BE32(p);
        int U16(long p) => le ? s.LE16(p) : s.BE16(p);
        long end = 8;
        var todo = new Queue<long>();
        todo.Enqueue(U32(p0 + 4));
        var seen = new HashSet<long>();
        while (todo.Count > 0 && seen.Count < 64)
        {
            long ifd = todo.Dequeue();
            if (ifd == 0 || !seen.Add(ifd)) continue;
            if (ifd < 8 || ifd > max) return -1;
            int n = U16(p0 + ifd);
            if (n == 0) return -1;
            end = Math.Max(end, ifd + 2 + 12L * n + 4);
            long[]? offsets = null, counts = null;
            for (int i = 0; i < n; i++)
            {
                long e = p0 + ifd + 2 + 12L * i;
                int tag = U16(e), type = U16(e + 2);
                long count = U32(e + 4);
                int unit = type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 or 13 => 4, 5 or 10 or 12 or 16 or 17 or 18 => 8, _ => 0 };
                if (unit == 0 || count * unit > max) return -1;
                long at = count * unit > 4 ? U32(e + 8) : e + 8 - p0;
                end = Math.Max(end, at + count * unit);
                if (tag is not (273 or 279 or 324 or 325 or 330 or 34665)) continue;
                if (unit is not (2 or 4) || count > 1 << 20) return -1;
                var v = new long[count];
                for (int j = 0; j < count; j++) v[j] = unit == 2 ? U16(p0 + at + 2L * j) : U32(p0 + at + 4L * j);
                if (tag is 273 or 324) offsets = v;
                else if (tag is 279 or 325) counts = v;
                else foreach (var x in v) todo.Enqueue(x);
            }
            if (offsets != null && counts != null)
                for (int j = 0; j < Math.Min(offsets.Length, counts.Length); j++) end = Math.Max(end, offsets[j] + counts[j]);
            todo.Enqueue(U32(p0 + ifd + 2 + 12L * n));
        }
        return end;
    }

    /// <summary>
    /// Ends after the last %%EOF (and its end of line) of the file: a %%EOF followed by more
    /// objects or an xref table belongs to an incremental update or a linearized file, so the
    /// search goes on; anything else is past the end.
    /// </summary>
    static long Pdf(Source s, long p0, long max)
    {
        long p = p0 + 5, end = -1;
        while (true)
        {
            long e = s.Find(p, p0 + max, "%%EOF"u8);
            if (e < 0) return end < 0 ? -1 : end - p0;
            p = e + 5;
            var eol = s.Peek(p, 2);
            if (eol.Length > 0 && eol[0] == '\r') { p++; eol = eol[1..]; }
            if (eol.Length > 0 && eol[0] == '\n') p++;
            end = p;
            var next = s.Peek(p, 32);
            if (!PdfGoesOn.IsMatch(Encoding.Latin1.GetString(next[..Math.Min(32, next.Length)]))) return end - p0;
        }
    }

    /// <summary>
    /// Ends after the end-of-central-directory record and its comment. Only the record whose
    /// central directory sits right before it (offsets relative to this local header) closes
    /// this archive, so a ZIP stored inside it does not cut it short.
    /// </summary>
    static long Zip(Source s, long p0, long max)
    {
        int method = s.LE16(p0 + 8), nameLen = s.LE16(p0 + 26);
        if (method is > 20 and not (93 or 95 or 96 or 97 or 98 or 99) || nameLen is 0 or > 4096) return -1;
        long p = p0 + 30;
        while (true)
        {
            long e = s.Find(p, p0 + max, "PK\x05\x06"u8);
            if (e < 0) return -1;
            long dirSize = s.LE32(e + 12), dirOffset = s.LE32(e + 16);
            int comment = s.LE16(e + 20);
            // ZIP64 puts 0xFFFFFFFF here and a locator just before the record.
            bool zip64 = dirOffset == 0xFFFFFFFF && e - 20 >= p0 && s.Need(e - 20, 4).SequenceEqual("PK\x06\x07"u8);
            if (zip64 || p0 + dirOffset + dirSize == e) return e + 22 + comment - p0;
            p = e + 1;
        }
    }

    /// <summary>RAR 1.5-4: block by block (header size plus the packed data it announces) to the
    /// end-of-archive block; old archives without one end after their last valid block.</summary>
    static long Rar4(Source s, long p0, long max)
    {
        long p = p0 + 7;
        bool files = false;
        while (p - p0 < max)
        {
            var h = s.Peek(p, 7);
            if (h.Length < 7) break;
            int type = h[2], flags = h[3] | h[4] << 8, size = h[5] | h[6] << 8;
            if (type < 0x72 || type > 0x7B || size < 7 || (p == p0 + 7) != (type == 0x73)) break;
            long data = (flags & 0x8000) != 0 ? s.LE32(p + 7) : 0;
            if (type == 0x74)
            {
                files = true;
                if ((flags & 0x100) != 0) data += s.LE32(p + 32) << 32;
            }
            p += size + data;
            if (type == 0x7B) return p - p0;
        }
        return files ? p - p0 : -1;
    }

    /// <summary>RAR 5: CRC, header size, type, flags and optional data size per block, from the
    /// main archive header to the end-of-archive header.</summary>
    static long Rar5(Source s, long p0, long max)
    {
        long p = p0 + 8;
        while (p - p0 < max)
        {
            long q = p + 4;
            long size = VInt(s, ref q), head = q;
            long type = VInt(s, ref q), flags = VInt(s, ref q);
            if ((flags & 1) != 0) VInt(s, ref q);
            long data = (flags & 2) != 0 ? VInt(s, ref q) : 0;
            if (size < 3 || size > 2 * MiB || type is < 1 or > 5 || (p == p0 + 8) != (type == 1) || data < 0 || data > max)
                return -1;
            p = head + size + data;
            if (type == 5) return p - p0;
        }
        return -1;
    }

    /// <summary>RAR 5 variable-length integer: 7 bits per byte, low bits first; -1 when longer
    /// than 63 bits.</summary>
    static long VInt(Source s, ref long p)
    {
        long v = 0;
        for (int shift = 0; shift < 63; shift += 7)
        {
            byte b = s.U8(p++);
            v |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return v;
        }
        return -1;
    }

    /// <summary>The start header gives where the archive's header lies and its size; that header
    /// is the last thing in the file and begins with kHeader or kEncodedHeader.</summary>
    static long SevenZip(Source s, long p0, long max)
    {
        long offset = s.LE64(p0 + 12), size = s.LE64(p0 + 20);
        if (s.U8(p0 + 6) != 0 || offset < 0 || size <= 0 || offset > max || size > max) return -1;
        return s.U8(p0 + 32 + offset) is 0x01 or 0x17 ? 32 + offset + size : -1;
    }

    /// <summary>
    /// The ID3v2 tag (if any), then MPEG audio frames as long as they follow on with the same
    /// version, layer and sample rate, then an ID3v1 tag if one follows. Without an ID3 tag ten
    /// frames in a row are required, since the two-byte sync is common in other data.
    /// </summary>
    static long Mp3(Source s, long p0, long max, bool id3)
    {
        long p = p0;
        if (id3)
        {
            var h = s.Need(p0, 10);
            if (h[3] is < 2 or > 4 || h[4] == 0xFF || (h[6] | h[7] | h[8] | h[9]) >= 0x80) return -1;
            p += 10 + (h[6] << 21 | h[7] << 14 | h[8] << 7 | h[9]) + ((h[5] & 0x10) != 0 ? 10 : 0);
        }
        int frames = 0, key = -1;
        while (p - p0 < max)
        {
            var h = s.Peek(p, 4);
            if (h.Length < 4) break;
            int len = FrameLength(h, out int k);
            if (len == 0 || (key >= 0 && k != key) || !s.Has(p + len - 1)) break;
            key = k;
            p += len;
            frames++;
        }
        if (frames < (id3 ? 2 : 10)) return -1;
        if (s.Peek(p, 3).StartsWith("TAG"u8) && s.Has(p + 127)) p += 128;
        return p - p0;
    }

    /// <summary>Length of the MPEG audio frame whose header is h, or 0 when h is no valid
    /// header. key holds the bits every frame of one stream shares.</summary>
    static int FrameLength(ReadOnlySpan<byte> h, out int key)
    {
        key = (h[1] & 0xFE) << 8 | (h[2] & 0x0C);
        if (h[0] != 0xFF || (h[1] & 0xE0) != 0xE0) return 0;
        int ver = (h[1] >> 3) & 3, layer = (h[1] >> 1) & 3, br = h[2] >> 4, sr = (h[2] >> 2) & 3, pad = (h[2] >> 1) & 1;
        if (ver == 1 || layer == 0 || br == 0 || br == 15 || sr == 3) return 0;
        // ver: 3 = MPEG-1, 2 = MPEG-2, 0 = MPEG-2.5; layer: 3 = I, 2 = II, 1 = III.
        int kbps = Kbps[ver == 3 ? 3 - layer : layer == 3 ? 3 : 4, br - 1];
        int rate = (sr == 0 ? 44100 : sr == 1 ? 48000 : 32000) >> (ver == 3 ? 0 : ver == 2 ? 1 : 2);
        return layer == 3 ? (12000 * kbps / rate + pad) * 4
             : layer == 1 && ver != 3 ? 72000 * kbps / rate + pad
             : 144000 * kbps / rate + pad;
    }

    /// <summary>Top-level boxes (32- or 64-bit sizes) from ftyp for as long as they are known
    /// box types; a file without a moov box cannot be played and is dropped.</summary>
    static long Mp4(Source s, long p0, long max)
    {
        long p = p0;
        bool moov = false;
        while (p - p0 < max)
        {
            if (s.Peek(p, 8).Length < 8) break;
            long size = s.BE32(p);
            string type = Encoding.ASCII.GetString(s.Need(p + 4, 4));
            if (size == 1) size = s.BE64(p + 8);
            if (!Mp4Boxes.Contains(type) || size < 8 || (p == p0) != (type == "ftyp")) break;
            moov |= type == "moov";
            p += size;
        }
        return moov ? p - p0 : -1;
    }

    /// <summary>Four printable ASCII characters, as chunk and box ids are.</summary>
    static bool IsId(ReadOnlySpan<byte> id)
    {
        foreach (var b in id) if (b < 0x20 || b > 0x7E) return false;
        return true;
    }

    static string NextName(string folder, ref int number, string ext)
    {
        string path;
        do path = Path.Combine(folder, $"recup_{++number:D5}.{ext}");
        while (File.Exists(path));
        return path;
    }

    /// <summary>Writes the file; a copy cut short (cancellation, read error) is removed.</summary>
    static void Copy(Source s, long start, long length, string path)
    {
        var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            using (fs)
            {
                for (long p = start, end = start + length; p < end;)
                {
                    var span = s.Peek(p);
                    int n = (int)Math.Min(span.Length, end - p);
                    if (n == 0) throw new EndOfStreamException();
                    fs.Write(span[..n]);
                    p += n;
                }
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Positional reads from the device through one cached block, so the scan and the format
    /// walks can look anywhere (before, across or past the block being scanned) without
    /// reading the same sectors again. Every disk read checks the cancellation token.
    /// </summary>
    sealed class Source : IDisposable
    {
        readonly SafeFileHandle _handle;
        readonly long _end;
        readonly CancellationToken _ct;
        readonly byte[] _buf = new byte[Block];
        long _at;
        int _len;
        bool _last;

        public Source(string path, long size, CancellationToken ct)
        {
            _handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _end = size > 0 ? size : long.MaxValue;
            _ct = ct;
        }

        /// <summary>The bytes from pos to the end of the cached block, reloading so at least min
        /// of them are there unless the medium ends first; empty past the end.</summary>
        public ReadOnlySpan<byte> Peek(long pos, int min = 1)
        {
            if (pos < _at || (pos + min > _at + _len && !(_last && pos >= _at))) Load(pos & ~4095L);
            long off = pos - _at;
            return off < _len ? _buf.AsSpan((int)off, _len - (int)off) : default;
        }

        void Load(long at)
        {
            _ct.ThrowIfCancellationRequested();
            long left = _end - at;
            int want = left >= Block ? Block : left <= 0 ? 0 : (int)((left + 511) & ~511L);
            int got = 0;
            while (got < want)
            {
                int r = RandomAccess.Read(_handle, _buf.AsSpan(got, want - got), at + got);
                if (r <= 0) break;
                got += r;
            }
            _at = at;
            _len = (int)Math.Min(got, Math.Max(0, left));
            _last = _len < Block;
        }

        public bool Has(long pos) => !Peek(pos).IsEmpty;

        public ReadOnlySpan<byte> Need(long pos, int n)
        {
            var span = Peek(pos, n);
            if (span.Length < n) throw new EndOfStreamException();
            return span[..n];
        }

        /// <summary>First occurrence of pattern starting in [from, to), or -1.</summary>
        public long Find(long from, long to, ReadOnlySpan<byte> pattern)
        {
            for (long p = from; p < to;)
            {
                var span = Peek(p, pattern.Length);
                if (span.Length < pattern.Length) return -1;
                int len = (int)Math.Min(span.Length, to - p + pattern.Length - 1);
                int k = span[..len].IndexOf(pattern);
                if (k >= 0) return p + k;
                p += len - pattern.Length + 1;
            }
            return -1;
        }

        public byte U8(long p) => Need(p, 1)[0];
        public int LE16(long p) => BinaryPrimitives.ReadUInt16LittleEndian(Need(p, 2));
        public int BE16(long p) => BinaryPrimitives.ReadUInt16BigEndian(Need(p, 2));
        public long LE32(long p) => BinaryPrimitives.ReadUInt32LittleEndian(Need(p, 4));
        public long BE32(long p) => BinaryPrimitives.ReadUInt32BigEndian(Need(p, 4));
        public long LE64(long p) => BinaryPrimitives.ReadInt64LittleEndian(Need(p, 8));
        public long BE64(long p) => BinaryPrimitives.ReadInt64BigEndian(Need(p, 8));

        public void Dispose() => _handle.Dispose();
    }
}
