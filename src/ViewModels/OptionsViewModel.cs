using Avalonia.Media;
using Avalonia.Threading;
using LCleanerGUI.Core;
using LCleanerGUI.Services;
using Microsoft.Win32;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// The Options page: start with Windows, themes (presets and a custom one), language, log folder,
/// administrator status and the program's own updates. The settings live in AppSettings; the
/// theme is saved by ThemeManager the moment it is applied, the rest when the user saves.
/// </summary>
public class OptionsViewModel : ViewModelBase
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "LCleaner";

    // The interface's texts exist in French only; the code is what settings.json stores.
    static readonly (string Code, string Name)[] LanguageList = { ("fr", "Français") };

    public OptionsViewModel()
    {
        var s = AppSettings.Load();
        _startWithWindows = s.StartWithWindows;
        _logFolder = s.LogFolder;
        _selectedLanguageIndex = Math.Max(0, Array.FindIndex(LanguageList, l => l.Code == s.Language));
        _customAccent = Color.TryParse(s.CustomAccent, out var a) ? a : Color.Parse("#007aff");
        _customBackground = Color.TryParse(s.CustomBackground, out var b) ? b : Color.Parse("#f5f5f7");
        _customIsDark = s.CustomIsDark;

        if (FileHelper.IsWindows)
        {
            CanRelaunchAsAdmin = !Admin.IsAdmin;
            AdminStatusText = Admin.IsAdmin
                ? "LCleaner fonctionne avec les droits administrateur."
                : "LCleaner fonctionne sans les droits administrateur : certaines actions les demanderont.";
        }
        else
            AdminStatusText = "La relance en administrateur ne concerne que Windows.";
        VersionText = "Version " + UpdateChecker.CurrentVersion;
    }

    private bool _startWithWindows;
    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }

    public List<ThemePreset> Themes => ThemeManager.Themes;

    private Color _customAccent;
    public Color CustomAccent { get => _customAccent; set => Set(ref _customAccent, value); }
    private Color _customBackground;
    public Color CustomBackground { get => _customBackground; set => Set(ref _customBackground, value); }
    private bool _customIsDark;
    public bool CustomIsDark { get => _customIsDark; set => Set(ref _customIsDark, value); }

    public List<string> Languages { get; } = LanguageList.Select(l => l.Name).ToList();
    private int _selectedLanguageIndex;
    public int SelectedLanguageIndex { get => _selectedLanguageIndex; set => Set(ref _selectedLanguageIndex, value); }

    private string _logFolder;
    public string LogFolder { get => _logFolder; set => Set(ref _logFolder, value); }

    public string AdminStatusText { get; }
    public bool CanRelaunchAsAdmin { get; }
    public string VersionText { get; }

    private bool _canCheckUpdates = true;
    public bool CanCheckUpdates { get => _canCheckUpdates; private set => Set(ref _canCheckUpdates, value); }
    private bool _updateAvailable;
    public bool UpdateAvailable { get => _updateAvailable; private set => Set(ref _updateAvailable, value); }
    private string _updateMessage = "";
    public string UpdateMessage
    {
        get => _updateMessage;
        private set { if (Set(ref _updateMessage, value)) OnPropertyChanged(nameof(HasUpdateMessage)); }
    }
    public bool HasUpdateMessage => UpdateMessage != "";

    private string _savedMessage = "";
    public string SavedMessage
    {
        get => _savedMessage;
        private set { if (Set(ref _savedMessage, value)) OnPropertyChanged(nameof(HasSavedMessage)); }
    }
    public bool HasSavedMessage => SavedMessage != "";

    public void ApplyCustomTheme() => ThemeManager.ApplyCustom(CustomAccent, CustomBackground, CustomIsDark);

    public void RelaunchAsAdmin() => Admin.Relaunch();

    /// <summary>Writes the settings (and, on Windows, the Run value) and says how it went.</summary>
    public async Task SaveAsync()
    {
        bool start = StartWithWindows;
        string folder = LogFolder.Trim();
        string language = LanguageList[Math.Clamp(SelectedLanguageIndex, 0, LanguageList.Length - 1)].Code;
        string message = await Task.Run(() =>
        {
            try
            {
                // Loaded afresh so the theme ThemeManager saved since this page opened is kept.
                var s = AppSettings.Load();
                s.StartWithWindows = start;
                s.Language = language;
                s.LogFolder = folder;
                s.Save();
                if (FileHelper.IsWindows) SetRunAtLogon(start);
                else if (start) return "Options enregistrées. Le lancement à l'ouverture de session ne s'applique que sous Windows.";
                return "Options enregistrées.";
            }
            catch (Exception ex)
            {
                return "Les options n'ont pas pu être enregistrées : " + ex.Message;
            }
        });
        await Dispatcher.UIThread.InvokeAsync(() => SavedMessage = message);
    }

    /// <summary>The HKCU Run value Windows reads at logon: this executable, quoted, or no value.</summary>
    static void SetRunAtLogon(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled && Environment.ProcessPath is { } exe) key.SetValue(RunValue, $"\"{exe}\"");
        else key.DeleteValue(RunValue, false);
    }

    /// <summary>Looks for a newer release and downloads it, so "Installer" can apply it at once.</summary>
    public async Task CheckUpdatesAsync()
    {
        CanCheckUpdates = false;
        UpdateAvailable = false;
        try
        {
            // Only a Velopack installation can update itself; a build run from its folder cannot.
            if (!UpdateChecker.IsInstalled)
            {
                UpdateMessage = "Les mises à jour passent par la version installée de LCleaner : celle-ci ne peut pas se mettre à jour.";
                return;
            }
            UpdateMessage = "Recherche d'une mise à jour…";
            var info = await UpdateChecker.CheckAndDownloadAsync();
            if (info == null)
                UpdateMessage = "Aucune mise à jour : vous avez la dernière version.";
            else
            {
                UpdateAvailable = true;
                UpdateMessage = $"La version {info.Version} est prête : cliquez sur Installer pour redémarrer LCleaner avec elle.";
            }
        }
        finally
        {
            CanCheckUpdates = true;
        }
    }

    /// <summary>Applies the downloaded update; Velopack closes and restarts the program.</summary>
    public async Task InstallUpdateAsync()
    {
        UpdateMessage = "Installation de la mise à jour…";
        await Task.Run(UpdateChecker.ApplyAndRestart);
    }
}
