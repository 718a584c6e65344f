using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using LCleanerGUI.Core;
using Microsoft.Win32;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// One program started at logon: a value of a Run key or a file of a Startup folder. IsEnabled is
/// its flag in the StartupApproved keys; a change is written there at once, and put back when
/// Windows refuses it.
/// </summary>
public class StartupEntryVM : ViewModelBase
{
    public StartupEntryVM(bool enabled) => _isEnabled = enabled;

    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Location { get; init; } = "";
    public string Impact { get; init; } = "";
    public IBrush? ImpactBrush { get; init; }

    /// <summary>HKLM (all users) rather than HKCU.</summary>
    internal bool Machine { get; init; }
    /// <summary>The Run key holding the value, or null for a Startup folder file.</summary>
    internal string? RunKey { get; init; }
    internal string ValueName { get; init; } = "";
    internal string? FilePath { get; init; }
    /// <summary>The StartupApproved subkey (Run, Run32 or StartupFolder) and the value name in it.</summary>
    internal string ApprovedKey { get; init; } = "";
    internal string ApprovedName { get; init; } = "";
    internal StartupViewModel? Owner { get; init; }

    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (value == _isEnabled) return;
            if (Owner?.WriteApproved(this, value) != false) Set(ref _isEnabled, value);
            // Posted so the switch reads the old value back once the binding has finished writing.
            else Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsEnabled)));
        }
    }
}

/// <summary>
/// Backs the startup page: the Run keys of HKCU and HKLM (64 and 32 bits) and the user and common
/// Startup folders, switched on and off the way Windows' task manager does it. Windows only.
/// </summary>
public class StartupViewModel : ViewModelBase
{
    const string NeedsWindows = "La gestion des programmes au démarrage nécessite Windows.";
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    static readonly IBrush High = new ImmutableSolidColorBrush(Color.Parse("#d70015"));
    static readonly IBrush Medium = new ImmutableSolidColorBrush(Color.Parse("#c25100"));
    static readonly IBrush Low = new ImmutableSolidColorBrush(Color.Parse("#248a3d"));
    static readonly IBrush Unknown = new ImmutableSolidColorBrush(Color.Parse("#8e8e93"));

    public ObservableCollection<StartupEntryVM> Entries { get; } = new();

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    public StartupViewModel()
    {
        // Fire-and-forget: the constructor cannot await; the list fills in after the view shows.
        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        if (IsBusy) return;
        if (!FileHelper.IsWindows)
        {
            Entries.Clear();
            StatusText = NeedsWindows;
            return;
        }
        IsBusy = true;
        StatusText = "Lecture des programmes lancés au démarrage…";
        var list = await Task.Run(ReadEntries);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Entries.Clear();
            foreach (var e in list) Entries.Add(e);
            int off = list.Count(e => !e.IsEnabled);
            StatusText = list.Count == 0 ? "Aucun programme n'est lancé au démarrage."
                : $"{list.Count} programme{(list.Count > 1 ? "s" : "")} au démarrage, dont {off} désactivé{(off > 1 ? "s" : "")}.";
        });
        IsBusy = false;
    }

    /// <summary>Deletes the Run value or the Startup folder file (and its on/off flag), then reloads.</summary>
    public async Task RemoveEntryAsync(StartupEntryVM e)
    {
        if (IsBusy) return;
        if (!FileHelper.IsWindows) { StatusText = NeedsWindows; return; }
        var ok = await Task.Run(() => Remove(e));
        await LoadAsync();
        StatusText = ok ? $"« {e.Name} » ne sera plus lancé au démarrage."
            : e.Machine ? $"Impossible de retirer « {e.Name} » : cette entrée vaut pour tous les utilisateurs, relancez LCleaner en administrateur."
            : $"Impossible de retirer « {e.Name} ».";
    }

    /// <summary>
    /// Writes the entry's StartupApproved value as the task manager does: 12 bytes, the first 02
    /// for enabled or 03 for disabled, the last 8 the FILETIME of the switch-off. False (and a
    /// status line) when it cannot be written, e.g. HKLM without administrator rights.
    /// </summary>
    internal bool WriteApproved(StartupEntryVM e, bool enabled)
    {
        if (!OperatingSystem.IsWindows()) { StatusText = NeedsWindows; return false; }
        try
        {
            using var key = (e.Machine ? Registry.LocalMachine : Registry.CurrentUser)
                .CreateSubKey(ApprovedPath + e.ApprovedKey, true);
            var data = new byte[12];
            data[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            key.SetValue(e.ApprovedName, data, RegistryValueKind.Binary);
            StatusText = enabled ? $"« {e.Name} » sera lancé à la prochaine ouverture de session."
                : $"« {e.Name} » ne sera plus lancé à l'ouverture de session (il reste dans la liste).";
            return true;
        }
        catch
        {
            StatusText = e.Machine
                ? $"Impossible de modifier « {e.Name} » : cette entrée vaut pour tous les utilisateurs, relancez LCleaner en administrateur."
                : $"Impossible de modifier « {e.Name} ».";
            return false;
        }
    }

    static bool Remove(StartupEntryVM e)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var root = e.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        try
        {
            if (e.FilePath != null)
            {
                if (!FileHelper.DeleteSafe(e.FilePath)) return false;
            }
            else
            {
                using var run = root.OpenSubKey(e.RunKey!, true);
                if (run == null) return false;
                run.DeleteValue(e.ValueName, false);
            }
        }
        catch { return false; }
        // The entry is gone either way; a flag left behind would only be clutter.
        try { using var approved = root.OpenSubKey(ApprovedPath + e.ApprovedKey, true); approved?.DeleteValue(e.ApprovedName, false); }
        catch { }
        return true;
    }

    List<StartupEntryVM> ReadEntries()
    {
        var list = new List<StartupEntryVM>();
        if (!OperatingSystem.IsWindows()) return list;
        ReadRunKey(list, false, RunPath, "Run", "Registre · utilisateur");
        ReadRunKey(list, true, RunPath, "Run", "Registre · tous les utilisateurs");
        ReadRunKey(list, true, Run32Path, "Run32", "Registre 32 bits · tous les utilisateurs");
        ReadFolder(list, false, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Dossier Démarrage · utilisateur");
        ReadFolder(list, true, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Dossier Démarrage · tous les utilisateurs");
        return list;
    }

    void ReadRunKey(List<StartupEntryVM> list, bool machine, string path, string approvedKey, string location)
    {
        if (!OperatingSystem.IsWindows()) return;
        var root = machine ? Registry.LocalMachine : Registry.CurrentUser;
        try
        {
            using var key = root.OpenSubKey(path);
            if (key == null) return;
            using var approved = root.OpenSubKey(ApprovedPath + approvedKey);
            foreach (var name in key.GetValueNames())
            {
                if (name.Length == 0 || key.GetValue(name) is not string command || command.Trim().Length == 0) continue;
                var (impact, brush) = ImpactOf(ExecutableOf(command));
                list.Add(new StartupEntryVM(IsApproved(approved?.GetValue(name)))
                {
                    Name = name, Command = command, Location = location, Impact = impact, ImpactBrush = brush,
                    Machine = machine, RunKey = path, ValueName = name,
                    ApprovedKey = approvedKey, ApprovedName = name, Owner = this
                });
            }
        }
        catch { }
    }

    /// <summary>Each file of a Startup folder (desktop.ini aside); a shortcut shows its target.</summary>
    void ReadFolder(List<StartupEntryVM> list, bool machine, string folder, string location)
    {
        if (!OperatingSystem.IsWindows() || folder.Length == 0) return;
        try
        {
            using var approved = (machine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(ApprovedPath + "StartupFolder");
            foreach (var file in FileHelper.SafeFiles(folder, false))
            {
                var fileName = Path.GetFileName(file);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                var (target, args) = fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(file) : (file, "");
                var (impact, brush) = ImpactOf(target);
                list.Add(new StartupEntryVM(IsApproved(approved?.GetValue(fileName)))
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = (target.Contains(' ') ? $"\"{target}\"" : target) + (args.Length > 0 ? " " + args : ""),
                    Location = location, Impact = impact, ImpactBrush = brush,
                    Machine = machine, FilePath = file, ApprovedKey = "StartupFolder", ApprovedName = fileName, Owner = this
                });
            }
        }
        catch { }
    }

    /// <summary>No value means enabled; an odd first byte (03) means switched off, an even one (02) on.</summary>
    static bool IsApproved(object? value) => !(value is byte[] b && b.Length > 0 && (b[0] & 1) == 1);

    /// <summary>A shortcut's target and arguments through the shell's own COM object; the file itself when unreadable.</summary>
    static (string Target, string Args) ShortcutTarget(string lnk)
    {
        if (!OperatingSystem.IsWindows()) return (lnk, "");
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return (lnk, "");
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic shortcut = shell.CreateShortcut(lnk);
            string target = shortcut.TargetPath;
            string args = shortcut.Arguments;
            return target.Length > 0 ? (target, args) : (lnk, "");
        }
        catch { return (lnk, ""); }
    }

    /// <summary>
    /// Impact from the size on disk of the executable the entry starts (for a shortcut, its
    /// target): big binaries, such as bundled runtimes or whole suites, load much more at logon than
    /// small tray helpers. A proxy, not a measured start time; "Inconnu" when the file is not found.
    /// </summary>
    static (string Text, IBrush Brush) ImpactOf(string? exe)
    {
        long size = exe == null ? 0 : FileHelper.GetFileSize(exe);
        if (size <= 0) return ("Inconnu", Unknown);
        if (size >= 30L * 1024 * 1024) return ("Élevé", High);
        if (size >= 5L * 1024 * 1024) return ("Moyen", Medium);
        return ("Faible", Low);
    }

    /// <summary>
    /// The full path of the program a command line starts, or null: a bare name ("rundll32.exe")
    /// is looked up in the system folder, the Windows folder and PATH, as Windows would.
    /// </summary>
    internal static string? ExecutableOf(string command)
    {
        var exe = SplitCommand(command).Exe;
        if (exe.Length == 0) return null;
        if (Path.IsPathRooted(exe)) return File.Exists(exe) ? exe : null;
        var name = Path.HasExtension(exe) ? exe : exe + ".exe";
        var dirs = new[] { Environment.SystemDirectory, FileHelper.WinDir() }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
        foreach (var dir in dirs.Where(d => d.Length > 0))
        {
            var full = Path.Combine(dir, name);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    /// <summary>
    /// Splits a command line stored in the registry into program and arguments. A quoted program
    /// ends at its closing quote. An unquoted one may hold spaces ("C:\Program Files\App\u.exe /S"):
    /// like CreateProcess, each space is tried as its end, shortest first, and the first that names
    /// an existing file wins; failing that, the program is the first word.
    /// </summary>
    internal static (string Exe, string Args) SplitCommand(string command)
    {
        command = Environment.ExpandEnvironmentVariables(command).Trim();
        if (command.StartsWith('"'))
        {
            int end = command.IndexOf('"', 1);
            return end < 0 ? (command.Trim('"'), "") : (command[1..end], command[(end + 1)..].Trim());
        }
        if (File.Exists(command)) return (command, "");
        for (int i = command.IndexOf(' '); i > 0; i = command.IndexOf(' ', i + 1))
        {
            var head = command[..i];
            if (File.Exists(head)) return (head, command[(i + 1)..].Trim());
            if (File.Exists(head + ".exe")) return (head + ".exe", command[(i + 1)..].Trim());
        }
        int space = command.IndexOf(' ');
        return space < 0 ? (command, "") : (command[..space], command[(space + 1)..].Trim());
    }
}
