/*
 * Backs the backup screen. It lists Windows restore points read through PowerShell, creates new
 * ones and opens the restore wizard. It also zips chosen folders into one folder under the home
 * directory and extracts them back. Each long action sets Busy first, runs its work on the thread
 * pool, reloads the matching list, writes a result line into Status and then clears Busy, so
 * another action started in the meantime returns at once. Restore point rows are swapped on the UI
 * thread, while the backup list is rebuilt on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

public class RestorePointVM : ViewModelBase
{
    public string Seq { get; set; } = "";
    public string Description { get; set; } = "";
    public string DateText { get; set; } = "";
}

public class BackupVM : ViewModelBase
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string DateText { get; set; } = "";
}

public class BackupViewModel : ViewModelBase
{
    public ObservableCollection<RestorePointVM> RestorePoints { get; } = new();
    public ObservableCollection<BackupVM> Backups { get; } = new();

    private bool _busy;
    /// <summary>
    /// Raises CanAct only when the value really changes, so controls bound to CanAct follow every
    /// switch of Busy.
    /// </summary>
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(CanAct)); } }
    public bool CanAct => !_busy;

    private string _status = "";
    public string Status
    {
        get => _status;
        set { if (Set(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => !string.IsNullOrEmpty(_status);

    private bool _hasRestorePoints;
    public bool HasRestorePoints { get => _hasRestorePoints; set => Set(ref _hasRestorePoints, value); }

    private bool _hasBackups;
    public bool HasBackups { get => _hasBackups; set => Set(ref _hasBackups, value); }

    public string BackupDir { get; }

    public BackupViewModel()
    {
        // Every backup is written to and listed from this one folder, which is only created when a
        // backup is made or the folder is opened.
        BackupDir = Path.Combine(FileHelper.HomeDir(), "LCleaner Sauvegardes");
        // The constructor does not wait for this, so both lists start empty and fill in once the
        // load finishes.
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        await LoadRestorePointsAsync();
        LoadBackups();
    }

    public async Task LoadRestorePointsAsync()
    {
        var points = await Task.Run(() =>
        {
            var list = new List<RestorePointVM>();
            // On other systems the list stays empty and HasRestorePoints ends false.
            if (!FileHelper.IsWindows) return list;
            var raw = FileHelper.RunPS(
                "Get-ComputerRestorePoint | Select-Object SequenceNumber,Description," +
                "@{n='D';e={$_.ConvertToDateTime($_.CreationTime).ToString('dd/MM/yyyy HH:mm')}} | ConvertTo-Csv -NoTypeInformation", 20000);
            if (string.IsNullOrWhiteSpace(raw)) return list;
            var lines = raw.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            for (int i = 1; i < lines.Length; i++) // skip CSV header
            {
                var f = SplitCsv(lines[i]);
                // Rows with fewer than three fields are skipped rather than shown half filled.
                if (f.Count >= 3)
                    list.Add(new RestorePointVM { Seq = f[0], Description = f[1], DateText = f[2] });
            }
            return list;
        });

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            RestorePoints.Clear();
            // Sequence numbers are text, so ordering by length first and then by text gives
            // descending numeric order for plain digit strings: "10" comes before "9", where text
            // order alone would put "9" first.
            foreach (var p in points.OrderByDescending(x => x.Seq.Length).ThenByDescending(x => x.Seq)) RestorePoints.Add(p);
            HasRestorePoints = RestorePoints.Count > 0;
        });
    }

    public async Task CreateRestorePointAsync()
    {
        if (Busy) return;
        Busy = true;
        Status = "Création d'un point de restauration…";
        var ok = await Task.Run(() =>
        {
            if (!FileHelper.IsWindows) return false;
            var desc = $"LCleaner {DateTime.Now:dd/MM HH:mm}";
            var res = FileHelper.RunPS(
                "try { Enable-ComputerRestore -Drive 'C:\\' -ErrorAction SilentlyContinue; " +
                $"Checkpoint-Computer -Description '{desc}' -RestorePointType MODIFY_SETTINGS; 'OK' }} catch {{ 'ERR' }}", 20000);
            // Success is read from the script's own output, since the try block prints OK after
            // the checkpoint and the catch prints ERR.
            return res.Contains("OK");
        });
        // Reloads the list before reporting, so a new point is already visible when the message
        // appears.
        await LoadRestorePointsAsync();
        Status = ok ? "✓ Point de restauration créé. Tu pourras revenir à cet état si besoin."
                    : "Impossible de créer le point (lance LCleaner en administrateur, la Restauration système doit être activée).";
        Busy = false;
    }

    public void OpenSystemRestore()
    {
        if (!FileHelper.IsWindows) { Status = "L'assistant de restauration système nécessite Windows."; return; }
        // UseShellExecute lets the system find and start the wizard by its file name; a failure to
        // start leaves only the error message.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rstrui.exe") { UseShellExecute = true }); }
        catch { Status = "Impossible d'ouvrir l'assistant de restauration système."; return; }
        Status = "Assistant de restauration système ouvert.";
    }

    public async Task BackupFolderAsync(string source)
    {
        if (Busy || string.IsNullOrEmpty(source) || !Directory.Exists(source)) return;
        Busy = true;
        // Minute resolution: a second backup of the same folder within one minute takes the next
        // free number instead of the same name.
        var stem = $"{new DirectoryInfo(source).Name}_{DateTime.Now:yyyy-MM-dd_HHmm}";
        var name = stem + ".zip";
        // With stem "Docs_X", if Docs_X.zip and Docs_X_2.zip already exist, the loop stops at
        // Docs_X_3.zip.
        for (int n = 2; File.Exists(Path.Combine(BackupDir, name)); n++) name = $"{stem}_{n}.zip";
        Status = $"Sauvegarde de « {new DirectoryInfo(source).Name} » en cours…";
        var ok = await Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(BackupDir);
                var dest = Path.Combine(BackupDir, name);
                // The last argument makes the source folder itself the top entry of the archive,
                // so extracting recreates that folder inside the destination rather than spilling
                // its contents there.
                ZipFile.CreateFromDirectory(source, dest, CompressionLevel.Optimal, true);
                return true;
            }
            catch { return false; }
        });
        LoadBackups();
        Status = ok ? $"✓ Sauvegarde créée : {name}" : "Échec de la sauvegarde (dossier verrouillé ou espace insuffisant).";
        Busy = false;
    }

    public void LoadBackups()
    {
        var list = new List<BackupVM>();
        try
        {
            if (Directory.Exists(BackupDir))
            {
                // Newest archives come first, ordered by last write time in UTC; the date shown
                // uses local time.
                foreach (var f in new DirectoryInfo(BackupDir).EnumerateFiles("*.zip").OrderByDescending(x => x.LastWriteTimeUtc))
                    list.Add(new BackupVM { Name = f.Name, Path = f.FullName, SizeText = FileHelper.FormatSize(f.Length), DateText = f.LastWriteTime.ToString("dd/MM/yyyy HH:mm") });
            }
        }
        catch { }
        Backups.Clear();
        foreach (var b in list) Backups.Add(b);
        HasBackups = Backups.Count > 0;
    }

    public async Task RestoreBackupAsync(BackupVM b, string destination)
    {
        if (Busy || string.IsNullOrEmpty(destination)) return;
        Busy = true;
        Status = $"Restauration de {b.Name}…";
        var ok = await Task.Run(() =>
        {
            // The final true overwrites files already in the destination with the archive's
            // copies.
            try { ZipFile.ExtractToDirectory(b.Path, destination, true); return true; }
            catch { return false; }
        });
        Status = ok ? $"✓ {b.Name} restauré dans le dossier choisi." : "Échec de la restauration.";
        Busy = false;
    }

    public void OpenBackupsFolder()
    {
        // The folder is created first so the explorer has something to open; any error is ignored.
        try { Directory.CreateDirectory(BackupDir); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", BackupDir) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Splits one CSV line on commas that are outside double quotes and drops the quote marks, so
    /// "12","A, B","x" gives three fields: 12, then A, B as one field, then x. A line with no comma
    /// gives one field.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var cur = new System.Text.StringBuilder();
        foreach (var c in line)
        {
            if (c == '"') inQuotes = !inQuotes;
            else if (c == ',' && !inQuotes) { result.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // Adds the last field, which has no comma after it.
        result.Add(cur.ToString());
        return result;
    }
}
