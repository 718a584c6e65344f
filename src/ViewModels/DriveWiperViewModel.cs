/*
 * Lists the machine's drives and overwrites a chosen drive's free space by filling it with
 * temporary files of one byte value, for one or more passes, then deleting them. DriveEntryVM
 * holds one drive's name and free space for display. LoadDrives queries drives off the UI thread
 * and rebuilds the bound collection on it. WipeAsync does all file writing on a worker thread and
 * sends status and progress back through the dispatcher. When it ends, it clears IsWiping and
 * reloads the drives.
 */
using Avalonia.Threading;
using LCleanerGUI.Core;
using System.Collections.ObjectModel;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// One row of the drive list; LoadDrives fills FreeText from FormatSize of FreeSpace, and Display
/// joins it with Name.
/// </summary>
public class DriveEntryVM
{
    public string Name { get; set; } = "";
    public string Display => $"{Name}  —  {FreeText} libres";
    public string FreeText { get; set; } = "";
    public long FreeSpace { get; set; }
}

public class DriveWiperViewModel : ViewModelBase
{
    public ObservableCollection<DriveEntryVM> Drives { get; } = new();

    private int _selectedDriveIndex = 0;
    public int SelectedDriveIndex
    {
        get => _selectedDriveIndex;
        // Each assignment also refreshes FreeSpaceText, so the -1 set during a reload blanks that
        // text until the index is restored.
        set { Set(ref _selectedDriveIndex, value); UpdateFreeSpace(); }
    }

    private int _selectedMethodIndex;
    public int SelectedMethodIndex
    {
        get => _selectedMethodIndex;
        set => Set(ref _selectedMethodIndex, value);
    }

    /// <summary>
    /// SelectedMethodIndex indexes this list, and WipeAsync maps positions 0, 1 and 2 to 1, 3 and 7
    /// passes.
    /// </summary>
    public List<string> WipeMethods { get; } = new()
    {
        "Rapide (1 passe — zéros)",
        "Standard (3 passes — DoD 5220.22-M)",
        "Sécurisé (7 passes — DoD 5220.22-ME)"
    };

    private bool _isWiping;
    /// <summary>
    /// CanWipe is computed from IsWiping, so its change is raised here as well.
    /// </summary>
    public bool IsWiping { get => _isWiping; set { Set(ref _isWiping, value); OnPropertyChanged(nameof(CanWipe)); } }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private string _statusText = "Sélectionnez un lecteur et une méthode";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private string _freeSpaceText = "";
    public string FreeSpaceText { get => _freeSpaceText; set => Set(ref _freeSpaceText, value); }

    /// <summary>
    /// Drives.Count changes raise nothing for CanWipe, which is why LoadDrives raises it by hand
    /// after refilling.
    /// </summary>
    public bool CanWipe => !IsWiping && Drives.Count > 0;

    public DriveWiperViewModel()
    {
        // LoadDrives is async void, so the constructor returns before any drive is listed and the
        // list fills in later.
        LoadDrives();
    }

    public async void LoadDrives()
    {
        // The query runs on the thread pool; the collection itself is touched only inside the
        // UI-thread callback, since it is bound.
        var snaps = await Task.Run(() => FileHelper.QueryDrives(false));
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A ComboBox drops an index it receives while its list is empty or being rebuilt, so
            // the selection is withdrawn during the reload and given back once the list is filled.
            var keep = _selectedDriveIndex;
            SelectedDriveIndex = -1;
            Drives.Clear();
            foreach (var s in snaps)
            {
                Drives.Add(new DriveEntryVM
                {
                    Name = s.Name,
                    FreeSpace = s.FreeSpace,
                    FreeText = FileHelper.FormatSize(s.FreeSpace)
                });
            }
            // If the refreshed list is shorter than before, keep can point past the end;
            // UpdateFreeSpace then shows empty text and WipeAsync returns at once.
            SelectedDriveIndex = keep;
            UpdateFreeSpace();
            OnPropertyChanged(nameof(CanWipe));
        });
    }

    private void UpdateFreeSpace()
    {
        // Any index outside the list, including -1, yields an empty string.
        if (_selectedDriveIndex >= 0 && _selectedDriveIndex < Drives.Count)
            FreeSpaceText = $"Espace libre : {Drives[_selectedDriveIndex].FreeText}";
        else
            FreeSpaceText = "";
    }

    public async Task WipeAsync()
    {
        if (_selectedDriveIndex < 0 || _selectedDriveIndex >= Drives.Count) return;
        var drive = Drives[_selectedDriveIndex];
        // Example: index 2 gives 7 passes; every value other than 1 or 2 gives a single pass.
        int passes = _selectedMethodIndex switch { 1 => 3, 2 => 7, _ => 1 };

        IsWiping = true;
        Progress = 0;
        StatusText = $"Effacement de l'espace libre sur {drive.Name}...";

        await Task.Run(async () =>
        {
            string tempDir = Path.Combine(drive.Name, "~lcleaner_wipe_temp");
            try
            {
                Directory.CreateDirectory(tempDir);

                // Free space is covered by many files of at most 64 MiB each.
                long chunkSize = 64L * 1024 * 1024;

                long totalWritten = 0;
                int fileIndex = 0;
                var createdFiles = new List<string>();

                // fileIndex is never reset, so names stay unique across passes: wipe_1_0,
                // wipe_1_1, then wipe_2_2 and so on.
                for (int pass = 1; pass <= passes; pass++)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Passe {pass}/{passes} sur {drive.Name}...");
                    // The previous pass's files are deleted first, so this pass writes the same
                    // free space again with its own byte.
                    foreach (var f in createdFiles) try { File.Delete(f); } catch { }
                    createdFiles.Clear();

                    // Passes 1 to 6 use fixed bytes; for pass 7 the product 7 × 0x25 is cut to a
                    // byte, giving 0x03.
                    byte fillByte = pass switch
                    {
                        1 => 0x00,
                        2 => 0xFF,
                        3 => 0x92,
                        4 => 0x49,
                        5 => 0x24,
                        6 => 0x00,
                        _ => (byte)(pass * 0x25),
                    };

                    // Each file is written in 4 KiB blocks of the pass's fill byte.
                    byte[] buffer = new byte[4096];
                    Array.Fill(buffer, fillByte);

                    // Keeps 50 MiB unwritten so the volume is never filled completely; each pass
                    // re-reads free space once the previous pass's files are gone.
                    long available = new DriveInfo(drive.Name).AvailableFreeSpace - 50L * 1024 * 1024;
                    if (available <= 0) available = 0;

                    // Stops once 1 MiB or less is left; example: 200 MiB available gives files of
                    // 64, 64, 64 and 8 MiB.
                    while (available > 1024 * 1024)
                    {
                        string fileName = Path.Combine(tempDir, $"wipe_{pass}_{fileIndex++}.tmp");
                        // Added before writing, so a file that fails half-written is still deleted
                        // by the next pass or with the directory.
                        createdFiles.Add(fileName);
                        long remaining = Math.Min(chunkSize, available);

                        try
                        {
                            using var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                            long written = 0;
                            while (written < remaining)
                            {
                                // The cast cannot overflow because the value never exceeds the
                                // 4096-byte buffer.
                                int toWrite = (int)Math.Min(buffer.Length, remaining - written);
                                fs.Write(buffer, 0, toWrite);
                                written += toWrite;
                            }
                            // Flushed to disk, so the bytes are written before the file is deleted.
                            fs.Flush(true);
                            totalWritten += written;
                            available -= written;

                            // The value depends only on the pass number: every file in pass 1 of 3
                            // reports about 33.3 percent.
                            double pct = (pass / (double)passes) * 100;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                Progress = pct;
                                StatusText = $"Passe {pass}/{passes} — {FileHelper.FormatSize(totalWritten)} effacés...";
                            });
                        }
                        catch
                        {
                            // Any write error, such as the volume filling up, ends this pass's
                            // loop and moves on to the next pass.
                            break;
                        }
                    }
                }

                await Dispatcher.UIThread.InvokeAsync(() => StatusText = "Suppression des fichiers temporaires...");
                // The last pass's files stay on disk until this point, then the whole directory
                // is removed at once.
                Directory.Delete(tempDir, true);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Progress = 100;
                    StatusText = $"✓ Effacement terminé sur {drive.Name} ({passes} passes)";
                });
            }
            catch (Exception ex)
            {
                // Any failure leads here; removal of the directory is attempted and its own errors
                // are ignored so the message below is still shown.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                await Dispatcher.UIThread.InvokeAsync(() => StatusText = $"Erreur : {ex.Message}");
            }
        });

        // Runs after success or error, and the reload shows the drive's free space after the wipe.
        IsWiping = false;
        LoadDrives();
    }
}
