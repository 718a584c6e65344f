/*
 * Backs up a chosen volume to an image file and restores an image onto a volume, exposing every
 * input and result as bindable properties. The constructor checks administrator rights and loads
 * the volume list, which is queried on a worker thread and rebuilt on the UI thread.
 * CreateImageAsync picks SmartImager or DiskImager from SmartMode, while RestoreImageAsync picks
 * one by inspecting the image file itself. Both operations share Busy and _cts, so only one runs
 * at a time and Cancel reaches whichever is running.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

public class DiskImageViewModel : ViewModelBase
{
    private int _srcIndex;
    /// <summary>
    /// Smart mode starts on, and while it is on Compress reads false whatever _compress holds.
    /// </summary>
    private bool _smartMode = true;
    private bool _compress = true;
    private string _imageDest = "";
    private string _restoreSrc = "";
    private int _targetIndex;
    private bool _confirmOverwrite;
    private bool _busy;
    private double _progress;
    private string _status = "";
    private CancellationTokenSource? _cts;
    // Sauvegarde volume.
    public int SrcIndex { get => _srcIndex; set => Set(ref _srcIndex, value); }
    public bool SmartMode
    {
        get => _smartMode;
        // Compress is computed from _smartMode, so a change here also notifies Compress.
        set { if (Set(ref _smartMode, value)) OnPropertyChanged(nameof(Compress)); }
    }
    /// <summary>
    /// The stored flag survives smart mode: with _compress true and smart mode on this reads false,
    /// and it reads true again once smart mode is turned off.
    /// </summary>
    public bool Compress { get => _compress && !_smartMode; set => Set(ref _compress, value); }
    /// <summary>
    /// Smart mode gives "volume.limg"; otherwise the compress flag chooses between the .gz name and
    /// the raw name.
    /// </summary>
    public string SuggestedName => _smartMode ? "volume.limg" : (_compress ? "volume.img.gz" : "volume.img");
    public string ImageDest
    {
        get => _imageDest;
        set { if (Set(ref _imageDest, value)) OnPropertyChanged(nameof(ImageDestText)); }
    }
    public string ImageDestText => string.IsNullOrEmpty(_imageDest) ? "Aucun fichier choisi" : _imageDest;

    // Restauration.
    public string RestoreSrc
    {
        get => _restoreSrc;
        set { if (Set(ref _restoreSrc, value)) OnPropertyChanged(nameof(RestoreSrcText)); }
    }
    public string RestoreSrcText => string.IsNullOrEmpty(_restoreSrc) ? "Aucune image choisie" : _restoreSrc;
    public int TargetIndex { get => _targetIndex; set => Set(ref _targetIndex, value); }
    public bool ConfirmOverwrite { get => _confirmOverwrite; set => Set(ref _confirmOverwrite, value); }

    /// <summary>
    /// Busy gates both operations and is reset in their finally blocks; NotBusy is its inverse and
    /// is notified with it.
    /// </summary>
    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) OnPropertyChanged(nameof(NotBusy)); } }
    public bool NotBusy => !_busy;
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public string Status { get => _status; set { if (Set(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public bool HasStatus => !string.IsNullOrEmpty(_status);
    public ObservableCollection<DriveOpt> Volumes { get; } = new();

    public bool IsAdmin { get; }
    public bool NotAdmin => !IsAdmin;

    public DiskImageViewModel()
    {
        IsAdmin = CheckAdmin();
        LoadVolumes();
    }

    /// <summary>
    /// Returns false off Windows, and also if querying the current identity throws.
    /// </summary>
    private static bool CheckAdmin()
    {
        if (!FileHelper.IsWindows) return false;
        try
        {
            var wi = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(wi).IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Started from the constructor without being awaited. The drive query runs off the UI thread,
    /// and Volumes is changed only inside the UI-thread callback.
    /// </summary>
    private async void LoadVolumes()
    {
        var snaps = await Task.Run(() => FileHelper.QueryDrives(true));
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A ComboBox drops an index it receives while its list is empty, so both selections are
            // withdrawn during the reload and given back once the list is filled.
            int src = SrcIndex, target = TargetIndex;
            SrcIndex = TargetIndex = -1;
            Volumes.Clear();
            foreach (var s in snaps)
            {
                // A blank label adds nothing; a label such as Data becomes " « Data »" after the
                // letter.
                string lab = string.IsNullOrWhiteSpace(s.Label) ? "" : $" « {s.Label} »";
                Volumes.Add(new DriveOpt { Letter = s.Letter, Size = s.TotalSize, Display = $"{s.Letter}{lab} — {s.Kind} ({FileHelper.FormatSize(s.TotalSize)})" });
            }
            SrcIndex = src; TargetIndex = target;
        });
    }

    public async Task CreateImageAsync()
    {
        // Refusing to start while busy keeps a second run from replacing _cts while the first
        // still uses it.
        if (Busy) return;
        if (SrcIndex < 0 || SrcIndex >= Volumes.Count) { Status = "Choisis un volume source."; return; }
        if (string.IsNullOrEmpty(ImageDest)) { Status = "Choisis où enregistrer l'image."; return; }

        var src = Volumes[SrcIndex];
        Busy = true; Progress = 0; Status = "Création de l'image de " + src.Letter + "…";
        // Each run gets a fresh token source, which Cancel signals.
        _cts = new CancellationTokenSource();
        try
        {
            if (SmartMode)
            {
                // Image intelligente : seuls les secteurs utilisés.
                long n = await Task.Run(() => SmartImager.CreateImage(src.Letter, ImageDest,
                    (p, t) => Dispatcher.UIThread.Post(() => Progress = t > 0 ? p * 100.0 / t : 0), _cts.Token));
                Status = "✓ Image intelligente créée — " + FileHelper.FormatSize(n) +
                         " de données réelles (secteurs utilisés uniquement).";
            }
            else
            {
                // This branch runs only with smart mode off, so Compress here equals the stored
                // flag. The raw imager also receives the volume size.
                long n = await Task.Run(() => DiskImager.CreateImage(src.Letter, ImageDest, src.Size,
                    Compress, (p, t) => Dispatcher.UIThread.Post(() => Progress = t > 0 ? p * 100.0 / t : 0),
                    _cts.Token));
                Status = $"✓ Image créée — {FileHelper.FormatSize(n)} lus depuis {src.Letter}.";
            }
        }
        catch (OperationCanceledException) { Status = "Sauvegarde annulée."; }
        catch (UnauthorizedAccessException) { Status = "Accès refusé : relance LCleaner en administrateur."; }
        catch (Exception ex) { Status = "Échec de la sauvegarde (" + ex.GetType().Name + ")."; }
        finally { Busy = false; _cts?.Dispose(); _cts = null; }
    }

    public async Task RestoreImageAsync()
    {
        if (Busy) return;
        // The image must exist on disk, not just be named.
        if (string.IsNullOrEmpty(RestoreSrc) || !File.Exists(RestoreSrc))
        { Status = "Choisis une image à restaurer."; return; }
        if (TargetIndex < 0 || TargetIndex >= Volumes.Count) { Status = "Choisis le volume cible."; return; }
        // Nothing is written until the overwrite box is checked.
        if (!ConfirmOverwrite) { Status = "Coche la confirmation : la restauration EFFACE le volume cible."; return; }

        var tgt = Volumes[TargetIndex];
        Busy = true; Progress = 0; Status = "Restauration vers " + tgt.Letter + " (ne débranche rien)…";
        _cts = new CancellationTokenSource();
        try
        {
            // The format is detected from the image file, so SmartMode has no effect on restores.
            long n = await Task.Run(() =>
                SmartImager.IsSmartImage(RestoreSrc)
                 ? SmartImager.RestoreImage(RestoreSrc, tgt.Letter, (p, t) =>
                    Dispatcher.UIThread.Post(() => Progress = t > 0 ? p * 100.0 / t : 0), _cts.Token)
                 : DiskImager.RestoreImage(RestoreSrc, tgt.Letter, tgt.Size, (p, t) =>
                    Dispatcher.UIThread.Post(() => Progress = t > 0 ? p * 100.0 / t : 0), _cts.Token));
            Status = $"✓ Restauration terminée — {FileHelper.FormatSize(n)} écrits sur {tgt.Letter}.";
            // The confirmation is cleared only after success, so each new restore needs a fresh
            // check; after a failure or cancel it stays checked.
            ConfirmOverwrite = false;
        }
        catch (OperationCanceledException) { Status = "Restauration annulée — le volume peut être incomplet."; }
        catch (UnauthorizedAccessException) { Status = "Accès refusé : relance LCleaner en administrateur."; }
        catch (Exception ex) { Status = "Échec : " + ex.Message; }
        finally { Busy = false; _cts?.Dispose(); _cts = null; }
    }

    /// <summary>
    /// Does nothing when no operation is running, because _cts is null then.
    /// </summary>
    public void Cancel() => _cts?.Cancel();
}
