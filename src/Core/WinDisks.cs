/*
 * Lists physical disks by running Get-Disk through PowerShell, converting the output to CSV and
 * parsing each data row into a PhysDisk record. Returns an empty list off Windows or when the
 * command yields nothing.
 */
namespace LCleanerGUI.Core;

/// <summary>Lecture des disques physiques via Get-Disk.</summary>
public static class WinDisks
{
    /// <summary>Liste disques physiques : Number, Name, Size, Bus, Style.</summary>
    public static List<PhysDisk> List()
    {
        var res = new List<PhysDisk>();
        if (!FileHelper.IsWindows) return res;
        var csv = FileHelper.RunPS("Get-Disk | Select-Object Number,FriendlyName,Size,BusType,PartitionStyle | ConvertTo-Csv -NoTypeInformation", 20000);
        if (string.IsNullOrWhiteSpace(csv)) return res;
        // Removes carriage returns and blank lines before splitting into rows.
        var lines = csv.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
        // Row 0 is the CSV header, so data starts at index 1.
        for (int i = 1; i < lines.Length; i++)
        {
            var parts = SplitCsv(lines[i]);
            // Skips rows with fewer than five fields or a non-numeric disk number; a size that
            // fails to parse becomes 0.
            if (parts.Count < 5) continue;
            if (!int.TryParse(parts[0], out int number)) continue;
            long size = long.TryParse(parts[2], out long s) ? s : 0;
            res.Add(new PhysDisk(number,
                string.IsNullOrWhiteSpace(parts[1]) ? $"Disque {number}" : parts[1],
                size,
                parts[3], parts[4]));
        }
        return res;
    }

    /// <summary>
    /// Splits on commas outside quotes and drops the quote characters, e.g. "1","Disk, A","500"
    /// gives 1, Disk, A and 500 as three fields.
    /// </summary>
    static List<string> SplitCsv(string line)
    {
        // ConvertTo-Csv met des "" autour des valeurs
        var res = new List<string>();
        bool q = false;
        var sb = new System.Text.StringBuilder();
        foreach (char c in line)
        {
            if (c == '"') { q = !q; continue; }
            if (c == ',' && !q) { res.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        res.Add(sb.ToString());
        return res;
    }

    public sealed record PhysDisk(int Number, string Name, long Size, string Bus, string Style)
    {
        public string DevicePath => $"\\\\.\\PhysicalDrive{Number}";
        public bool IsUsb => Bus.Contains("USB", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An empty partition style is also treated as RAW.
        /// </summary>
        public bool IsRaw => Style.Equals("RAW", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(Style);
    }
}
