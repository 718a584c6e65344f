using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

/// <summary>One physical disk as Get-PhysicalDisk reports it, with its media and health put in French.</summary>
public class PhysicalDiskVM
{
    public string Model { get; set; } = "";
    public int Number { get; set; }
    public string BusType { get; set; } = "";
    public string MediaType { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string Health { get; set; } = "";
}

/// <summary>One ready volume; Root is the path the actions work on (C:\ on Windows, a mount point elsewhere).</summary>
public class VolumeVM
{
    public string Root { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string UsageText { get; set; } = "";
    public double UsedPercent { get; set; }
}

/// <summary>
/// Backs the disks page: physical disks (Windows only) and the occupation of every ready volume,
/// with Windows' own check, optimiser and disk management one click away.
/// </summary>
public class PartitionViewModel : ViewModelBase
{
    public ObservableCollection<PhysicalDiskVM> Disks { get; } = new();
    public ObservableCollection<VolumeVM> Volumes { get; } = new();

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set { if (Set(ref _statusText, value)) OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => !string.IsNullOrEmpty(_statusText);

    private bool _hasDisks;
    public bool HasDisks { get => _hasDisks; set => Set(ref _hasDisks, value); }

    public PartitionViewModel()
    {
        // Fire-and-forget: the constructor cannot await, so the lists fill in after the view is shown.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var (disks, volumes) = await Task.Run(() => (ReadPhysicalDisks(), ReadVolumes()));
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Disks.Clear();
            foreach (var d in disks) Disks.Add(d);
            HasDisks = Disks.Count > 0;
            Volumes.Clear();
            foreach (var v in volumes) Volumes.Add(v);
        });
    }

    /// <summary>
    /// Fixed and removable volumes that are ready, on every system (on Linux "/" is one of them).
    /// DriveInfo is read directly because the page also shows the file system.
    /// </summary>
    private static List<VolumeVM> ReadVolumes()
    {
        var list = new List<VolumeVM>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                var name = d.Name.Length > 1 ? d.Name.TrimEnd('\\', '/') : d.Name;
                // Off Windows the label is the mount point itself, which the title already shows.
                var label = string.IsNullOrWhiteSpace(d.VolumeLabel) || d.VolumeLabel == d.Name || d.VolumeLabel == name
                    ? "" : $" « {d.VolumeLabel} »";
                var kind = d.DriveType == DriveType.Removable ? "Amovible" : "Disque local";
                // TotalFreeSpace, not AvailableFreeSpace: space reserved for the administrator is free, not used.
                long used = d.TotalSize - d.TotalFreeSpace;
                list.Add(new VolumeVM
                {
                    Root = d.Name,
                    Title = name + label,
                    Subtitle = $"{d.DriveFormat} · {kind}",
                    UsageText = $"{FileHelper.FormatSize(used)} utilisés sur {FileHelper.FormatSize(d.TotalSize)}",
                    UsedPercent = d.TotalSize > 0 ? used * 100.0 / d.TotalSize : 0
                });
            }
            catch { }
        }
        return list;
    }

    /// <summary>Get-PhysicalDisk, one "number|bus|media|size|health|name" line per disk; empty off Windows.</summary>
    private static List<PhysicalDiskVM> ReadPhysicalDisks()
    {
        var list = new List<PhysicalDiskVM>();
        if (!FileHelper.IsWindows) return list;
        // The friendly name goes last so a "|" inside it stays in the last field.
        var raw = FileHelper.RunPS(
            "Get-PhysicalDisk | Sort-Object { [int]$_.DeviceId } | ForEach-Object { " +
            "\"$($_.DeviceId)|$($_.BusType)|$($_.MediaType)|$($_.Size)|$($_.HealthStatus)|$($_.FriendlyName)\" }", 20000);
        foreach (var line in raw.Replace("\r", "").Split('\n'))
        {
            var f = line.Split('|', 6);
            if (f.Length < 6 || !int.TryParse(f[0].Trim(), out int number)) continue;
            long size = long.TryParse(f[3].Trim(), out long s) ? s : 0;
            list.Add(new PhysicalDiskVM
            {
                Number = number,
                Model = string.IsNullOrWhiteSpace(f[5]) ? $"Disque {number}" : f[5].Trim(),
                BusType = string.IsNullOrWhiteSpace(f[1]) ? "Bus inconnu" : f[1].Trim(),
                MediaType = f[2].Trim() switch
                {
                    "HDD" => "Disque dur",
                    "SSD" => "SSD",
                    "SCM" => "Mémoire SCM",
                    _ => "Type inconnu"
                },
                SizeText = FileHelper.FormatSize(size),
                Health = f[4].Trim() switch
                {
                    "Healthy" => "En bonne santé",
                    "Warning" => "À surveiller",
                    "Unhealthy" => "Défaillant",
                    _ => "État inconnu"
                }
            });
        }
        return list;
    }

    /// <summary>Read-only online check (chkdsk /scan); it needs administrator rights, hence the UAC prompt.</summary>
    public async void Analyze(VolumeVM v)
    {
        if (!FileHelper.IsWindows) { StatusText = "L'analyse d'un volume nécessite Windows (chkdsk)."; return; }
        var letter = v.Root.TrimEnd('\\');
        StatusText = $"Analyse de {letter} en cours (lecture seule)…";
        var code = await Task.Run(() => RepairViewModel.RunElevated("cmd.exe", $"/c chkdsk {letter} /scan"));
        // chkdsk: 0 nothing found, 2 only a clean-up would be done, 3 errors found or the check could not run.
        StatusText = code switch
        {
            null => $"Analyse de {letter} annulée : l'autorisation administrateur a été refusée.",
            0 or 2 => $"✓ Aucune erreur trouvée sur {letter}.",
            _ => $"Des erreurs ont été trouvées sur {letter} (ou l'analyse n'a pas pu aboutir) : utilise la page Réparation."
        };
    }

    /// <summary>Windows' optimiser picks the right job for the media: TRIM on an SSD, defragmentation on a hard disk.</summary>
    public async void Optimize(VolumeVM v)
    {
        if (!FileHelper.IsWindows) { StatusText = "L'optimisation d'un volume nécessite Windows (defrag)."; return; }
        var letter = v.Root.TrimEnd('\\');
        StatusText = $"Optimisation de {letter} en cours…";
        var code = await Task.Run(() => RepairViewModel.RunElevated("defrag.exe", $"{letter} /O"));
        StatusText = code switch
        {
            null => $"Optimisation de {letter} annulée : l'autorisation administrateur a été refusée.",
            0 => $"✓ {letter} est optimisé.",
            _ => $"L'optimisation de {letter} a échoué (code {code})."
        };
    }

    public void Explore(VolumeVM v)
    {
        if (!FileHelper.IsWindows) { StatusText = "L'ouverture dans l'Explorateur nécessite Windows."; return; }
        try { Process.Start(new ProcessStartInfo("explorer.exe", v.Root) { UseShellExecute = true }); }
        catch { }
    }

    public void OpenDiskManagement()
    {
        if (!FileHelper.IsWindows) { StatusText = "La Gestion des disques nécessite Windows."; return; }
        try { Process.Start(new ProcessStartInfo("diskmgmt.msc") { UseShellExecute = true }); }
        catch { StatusText = "Impossible d'ouvrir la Gestion des disques."; }
    }
}
