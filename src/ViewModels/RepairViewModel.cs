using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// Backs the repair page: Windows' own tools in order of harm — chkdsk read-only, chkdsk /f /r /x,
/// Format-Volume, then a diskpart rebuild of the whole disk. The two that erase wait for their tick.
/// </summary>
public class RepairViewModel : ViewModelBase
{
    public ObservableCollection<DriveOpt> Drives { get; } = new();
    public ObservableCollection<DriveOpt> RawDisks { get; } = new();
    /// <summary>Disk numbers of RawDisks, same order: diskpart selects a disk by number.</summary>
    private readonly List<int> _rawNumbers = new();

    public List<string> Filesystems { get; } = new() { "FAT32", "exFAT", "NTFS" };

    private int _selectedIndex = -1;
    public int SelectedIndex { get => _selectedIndex; set => Set(ref _selectedIndex, value); }
    private int _rawIndex = -1;
    public int RawIndex { get => _rawIndex; set => Set(ref _rawIndex, value); }
    // exFAT by default: Windows will not format a FAT32 volume larger than 32 Go.
    private int _fsIndex = 1;
    public int FsIndex { get => _fsIndex; set => Set(ref _fsIndex, value); }
    private string _volumeLabel = "USB";
    public string VolumeLabel { get => _volumeLabel; set => Set(ref _volumeLabel, value); }
    private bool _confirmFormat;
    public bool ConfirmFormat { get => _confirmFormat; set => Set(ref _confirmFormat, value); }
    private bool _confirmRebuild;
    public bool ConfirmRebuild { get => _confirmRebuild; set => Set(ref _confirmRebuild, value); }
    private bool _busyNow;
    public bool BusyNow { get => _busyNow; set => Set(ref _busyNow, value); }
    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    public RepairViewModel()
    {
        // Fire-and-forget: the constructor cannot await, so the lists fill in after the view is shown.
        _ = LoadAsync();
    }

    /// <summary>Refills both lists, keeping the chosen volume selected when it is still there.</summary>
    private async Task LoadAsync()
    {
        var keep = SelectedIndex >= 0 && SelectedIndex < Drives.Count ? Drives[SelectedIndex].Letter : null;
        var (drives, disks) = await Task.Run(() => (FileHelper.QueryDrives(true), ReadRawDisks()));
        await Dispatcher.UIThread.InvokeAsync(() => Fill(drives, disks, keep));
    }

    private void Fill(List<DriveSnapshot> drives, List<WinDisks.PhysDisk> disks, string? keep)
    {
        // A ComboBox drops an index it receives while its list is empty, so both selections are
        // withdrawn during the reload and given again once the lists are filled.
        SelectedIndex = RawIndex = -1;
        Drives.Clear();
        foreach (var s in drives)
        {
            // Off Windows the label is the mount point itself, already shown.
            string lab = string.IsNullOrWhiteSpace(s.Label) || s.Label == s.Name ? "" : $" « {s.Label} »";
            Drives.Add(new DriveOpt { Letter = s.Letter, Size = s.TotalSize, Display = $"{s.Letter}{lab} — {s.Kind} ({FileHelper.FormatSize(s.TotalSize)})" });
        }
        int kept = drives.FindIndex(s => s.Letter == keep);
        SelectedIndex = kept >= 0 ? kept : (Drives.Count > 0 ? 0 : -1);

        RawDisks.Clear();
        _rawNumbers.Clear();
        foreach (var p in disks)
        {
            var raw = p.IsRaw ? ", RAW/non initialisé" : "";
            RawDisks.Add(new DriveOpt { DevicePath = p.DevicePath, Size = p.Size, Display = $"Disque {p.Number} — {p.Name} ({FileHelper.FormatSize(p.Size)}, {(p.IsUsb ? "USB" : p.Bus)}{raw})" });
            _rawNumbers.Add(p.Number);
        }
        RawIndex = RawDisks.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// The physical disks except the one holding Windows. When that disk cannot be found none is
    /// offered: a wrong guess would let the rebuild wipe the running system.
    /// </summary>
    private static List<WinDisks.PhysDisk> ReadRawDisks()
    {
        var disks = WinDisks.List();
        if (disks.Count == 0) return disks;
        var letter = (Path.GetPathRoot(FileHelper.WinDir()) ?? "C:\\")[0];
        var raw = FileHelper.RunPS($"(Get-Partition -DriveLetter {letter}).DiskNumber", 20000);
        if (!int.TryParse(raw.Trim(), out int system)) return new();
        return disks.Where(d => d.Number != system).ToList();
    }

    private DriveOpt? Selected => SelectedIndex >= 0 && SelectedIndex < Drives.Count ? Drives[SelectedIndex] : null;

    public async void Diagnose()
    {
        if (!Ready("Le diagnostic", out var d)) return;
        BusyNow = true;
        Status = $"Diagnostic de {d.Letter} en cours (lecture seule, rien n'est modifié)…";
        var code = await Task.Run(() => RunElevated("cmd.exe", $"/c chkdsk {d.Letter}"));
        // chkdsk without /f: 0 nothing found, 2 only a clean-up would be done, 3 errors found or no check possible.
        Status = code switch
        {
            null => "Diagnostic annulé : l'autorisation administrateur a été refusée.",
            0 or 2 => $"✓ {d.Letter} est sain : aucune erreur trouvée.",
            _ => $"{d.Letter} présente des erreurs (ou n'a pas pu être contrôlé) : lance la réparation automatique."
        };
        BusyNow = false;
    }

    public async void Repair()
    {
        if (!Ready("La réparation", out var d)) return;
        BusyNow = true;
        Status = $"Réparation de {d.Letter} en cours… Cela peut durer longtemps sur un gros support.";
        // /x dismounts the volume first so chkdsk can lock it while files are open on it.
        var code = await Task.Run(() => RunElevated("cmd.exe", $"/c chkdsk {d.Letter} /f /r /x"));
        Status = code switch
        {
            null => "Réparation annulée : l'autorisation administrateur a été refusée.",
            0 => $"✓ Aucune erreur à corriger sur {d.Letter}.",
            1 or 2 => $"✓ {d.Letter} réparé : les erreurs ont été corrigées.",
            _ => $"La réparation de {d.Letter} n'a pas abouti : essaie le formatage de récupération."
        };
        BusyNow = false;
    }

    public async void FormatRecovery()
    {
        if (!ConfirmFormat) { Status = "Coche la case de confirmation : le formatage efface tout le contenu du support."; return; }
        if (!Ready("Le formatage", out var d)) return;
        var fs = Filesystems[Math.Clamp(FsIndex, 0, Filesystems.Count - 1)];
        BusyNow = true;
        Status = $"Formatage de {d.Letter} en {fs}…";
        // The label sits inside single quotes in the script, where a quote is written twice.
        var script = $"try {{ Format-Volume -DriveLetter {d.Letter.TrimEnd(':')} -FileSystem {fs} " +
                     $"-NewFileSystemLabel '{VolumeLabel.Replace("'", "''")}' -Force -Confirm:$false -ErrorAction Stop | Out-Null; exit 0 }} catch {{ exit 1 }}";
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var code = await Task.Run(() => RunElevated("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}"));
        await LoadAsync();
        Status = code switch
        {
            null => "Formatage annulé : l'autorisation administrateur a été refusée.",
            0 => $"✓ {d.Letter} formaté en {fs}, il est de nouveau utilisable.",
            _ => $"Le formatage de {d.Letter} a échoué : essaie la reconstruction du support."
        };
        BusyNow = false;
    }

    public async void RebuildRaw()
    {
        if (!ConfirmRebuild) { Status = "Coche la case de confirmation : la reconstruction efface tout le disque physique choisi."; return; }
        if (BusyNow) return;
        if (!FileHelper.IsWindows) { Status = "La reconstruction nécessite Windows."; return; }
        if (RawIndex < 0 || RawIndex >= RawDisks.Count) { Status = "Choisis le disque physique à reconstruire."; return; }
        int number = _rawNumbers[RawIndex];
        var fs = Filesystems[Math.Clamp(FsIndex, 0, Filesystems.Count - 1)];
        BusyNow = true;
        Status = $"Reconstruction du disque {number} en cours…";
        // diskpart stops at the first failing line of a /s script and then exits non-zero.
        var file = Path.Combine(Path.GetTempPath(), $"lcleaner-diskpart-{Environment.ProcessId}.txt");
        var code = await Task.Run(() =>
        {
            try
            {
                File.WriteAllLines(file, new[]
                {
                    $"select disk {number}", "clean", "create partition primary",
                    $"format fs={fs.ToLowerInvariant()} quick label=\"{VolumeLabel.Replace("\"", "")}\"", "assign"
                });
                return RunElevated("diskpart.exe", $"/s \"{file}\"");
            }
            catch { return -1; }
            finally { try { File.Delete(file); } catch { } }
        });
        await LoadAsync();
        Status = code switch
        {
            null => "Reconstruction annulée : l'autorisation administrateur a été refusée.",
            0 => $"✓ Disque {number} reconstruit en {fs} : le support a reçu une nouvelle lettre.",
            _ => $"La reconstruction du disque {number} a échoué : le support est peut-être défectueux matériellement."
        };
        BusyNow = false;
    }

    /// <summary>
    /// The shared checks of the volume steps: nothing running, Windows, a volume chosen. Status says
    /// which one failed.
    /// </summary>
    private bool Ready(string step, out DriveOpt drive)
    {
        drive = Selected!;
        if (BusyNow) return false;
        if (!FileHelper.IsWindows) { Status = $"{step} nécessite Windows."; return false; }
        if (drive == null) { Status = "Choisis d'abord le support à réparer."; return false; }
        return true;
    }

    /// <summary>
    /// Starts a program through the UAC prompt ("runas") and waits for it; its exit code, null when the
    /// prompt was refused, -1 when it could not start.
    /// </summary>
    internal static int? RunElevated(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" });
            if (p == null) return null;
            p.WaitForExit();
            return p.ExitCode;
        }
        // 1223 is ERROR_CANCELLED: the user said no to the prompt.
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return null; }
        catch { return -1; }
    }
}
