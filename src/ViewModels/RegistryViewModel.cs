/*
 * Scans three areas of the Windows registry for entries that point at things which no longer
 * exist, lists them as selectable issues, and deletes the selected ones. ScanAsync runs
 * ScanRegistry on a worker thread, which calls the run-key, uninstall-key and file-association
 * scans in turn. Each scan adds RegistryIssueVM items that carry a hive, subkey, value name and
 * FixAction string, and these are then added to Issues on the UI thread. FixSelectedAsync later
 * passes each selected item to FixIssue, which turns those fields back into a registry delete.
 * IsScanning and IsFixing gate CanScan and CanFix, and each item's PropertyChanged re-raises
 * CanFix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using LCleanerGUI.Core;
using Microsoft.Win32;

namespace LCleanerGUI.ViewModels
{
    /// <summary>
    /// One detected registry problem: Description, RegistryKey and Detail are display text, while
    /// RootHive, SubKey, ValueName and FixAction are the fields FixIssue acts on.
    /// </summary>
    public class RegistryIssueVM : ViewModelBase
    {
        public string Description { get; set; } = "";
        public string RegistryKey { get; set; } = "";
        public string Detail { get; set; } = "";
        public IssueSeverity Severity { get; set; }
        /// <summary>
        /// Any severity other than High or Medium, including Low, takes the last arm.
        /// </summary>
        public string SeverityText => Severity switch
        {
            IssueSeverity.High => "Élevé",
            IssueSeverity.Medium => "Moyen",
            _ => "Faible"
        };
        /// <summary>
        /// A new brush is built on every read, with the same fallthrough as SeverityText.
        /// </summary>
        public IBrush SeverityColor => Severity switch
        {
            IssueSeverity.High => new SolidColorBrush(Color.Parse("#EF4444")),
            IssueSeverity.Medium => new SolidColorBrush(Color.Parse("#F59E0B")),
            _ => new SolidColorBrush(Color.Parse("#22C55E"))
        };
        /// <summary>
        /// Items start selected, so a fresh scan result is fixed in full unless the user unticks
        /// items.
        /// </summary>
        private bool _selected = true;
        public bool Selected { get => _selected; set => Set(ref _selected, value); }
        public string FixAction { get; set; } = "";
        public string RootHive { get; set; } = "";
        public string SubKey { get; set; } = "";
        public string ValueName { get; set; } = "";
    }

    public class RegistryViewModel : ViewModelBase
    {
        public System.Collections.ObjectModel.ObservableCollection<RegistryIssueVM> Issues { get; } = new();

        public bool IsScanning
        {
            get => _isScanning;
            // CanScan and CanFix are computed from this flag, so their change notifications must
            // be raised by hand after each set.
            set { Set(ref _isScanning, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanFix)); }
        }
        public bool IsFixing
        {
            get => _isFixing;
            set { Set(ref _isFixing, value); OnPropertyChanged(nameof(CanScan)); OnPropertyChanged(nameof(CanFix)); }
        }
        private bool _isScanning, _isFixing;
        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
        private string _statusText = "Cliquez sur Analyser pour scanner le registre Windows";
        public bool CanScan => !IsScanning && !IsFixing;
        /// <summary>
        /// This is also false when no item is ticked, which is why a change to any item's selection
        /// has to re-raise this notification.
        /// </summary>
        public bool CanFix => !IsScanning && !IsFixing && Issues.Any(i => i.Selected);

        public async Task ScanAsync()
        {
            // On other platforms the method stops here with a message and leaves Issues and both
            // flags untouched.
            if (!FileHelper.IsWindows) { StatusText = "L'analyse du registre nécessite Windows."; return; }
            IsScanning = true;
            // The list is cleared before the worker starts, so previous results vanish while the
            // scan runs.
            Issues.Clear();
            StatusText = "Analyse du registre...";

            // Registry reads happen off the UI thread, and ScanRegistry only fills its own list
            // and never touches Issues.
            var found = await Task.Run(() => ScanRegistry());

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Items are added in descending Severity value, and each gets a handler so that
                // ticking or unticking it re-raises CanFix.
                foreach (var i in found.OrderByDescending(i => i.Severity))
                {
                    Issues.Add(i);
                    i.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanFix));
                }
                // An empty list reads as healthy only when no scan threw; a non-zero issue count
                // takes priority over the failure flag.
                StatusText = Issues.Count > 0
                    ? $"{Issues.Count} problèmes détectés"
                    : _scanFailed ? "Analyse incomplète : une partie du registre n'a pas pu être lue." : "Registre en bonne santé ✓";
                OnPropertyChanged(nameof(CanFix));
            });

            // The flag is reset only after the UI update has run, so CanScan returns only once the
            // list is filled.
            IsScanning = false;
        }

        /// <summary>Set when one of the last scans threw, so an empty list is not called healthy.</summary>
        private bool _scanFailed;

        /// <summary>
        /// Runs on the worker thread and resets _scanFailed first, so a failure from an earlier
        /// scan does not carry over.
        /// </summary>
        private List<RegistryIssueVM> ScanRegistry()
        {
            var list = new List<RegistryIssueVM>();
            _scanFailed = false;
            // Each scan has its own catch, so an exception in one keeps what is already listed
            // and still runs the scans after it.
            try { ScanRunKeys(list); } catch { _scanFailed = true; }
            try { ScanUninstallKeys(list); } catch { _scanFailed = true; }
            try { ScanFileAssociations(list); } catch { _scanFailed = true; }
            return list;
        }

        /// <summary>
        /// If the current user's Run key is missing, the early return ends the whole method, so the
        /// machine-wide Run key is not read in that case.
        /// </summary>
        private void ScanRunKeys(List<RegistryIssueVM> list)
        {
            // HKCU Run keys
            using var cuKey = Registry.CurrentUser;
            using var runKey = cuKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            if (runKey == null) return;

            foreach (var name in runKey.GetValueNames())
            {
                // Non-string values are converted with ToString, and null or empty ones are
                // skipped.
                var value = runKey.GetValue(name)?.ToString();
                if (string.IsNullOrEmpty(value)) continue;
                
                // Extract exe path, found as the startup page finds it (a bare name is looked up
                // where Windows would look).
                var exePath = StartupViewModel.SplitCommand(value).Exe;

                // Only values whose program is not found are reported, with Medium severity, and
                // fixed by deleting the named value.
                if (!string.IsNullOrEmpty(exePath) && StartupViewModel.ExecutableOf(value) == null)
                {
                    list.Add(new RegistryIssueVM
                    {
                        Description = $"Entrée de démarrage introuvable : {name}",
                        RegistryKey = @"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        Detail = $"Exécutable manquant : {exePath}",
                        Severity = IssueSeverity.Medium,
                        FixAction = "delete_value",
                        RootHive = "HKCU",
                        SubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                        ValueName = name
                    });
                }
            }

            // HKLM Run key
            using var hklm = Registry.LocalMachine;
            using var runKeyLM = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            // Unlike the current-user key above, a missing key here only skips this block.
            if (runKeyLM != null)
            {
                foreach (var name in runKeyLM.GetValueNames())
                {
                    var value = runKeyLM.GetValue(name)?.ToString();
                    if (string.IsNullOrEmpty(value)) continue;
            
                    var exePath = StartupViewModel.SplitCommand(value).Exe;
                    if (!string.IsNullOrEmpty(exePath) && StartupViewModel.ExecutableOf(value) == null)
                    {
                        list.Add(new RegistryIssueVM
                        {
                            Description = $"Entrée démarrage (HKLM) introuvable : {name}",
                            RegistryKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                            Detail = $"Exécutable manquant : {exePath}",
                            Severity = IssueSeverity.Medium,
                            FixAction = "delete_value",
                            RootHive = "HKLM",
                            SubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                            ValueName = name
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reads both the native and the WOW6432Node uninstall lists. An entry is reported only
        /// when it has a DisplayName and an InstallLocation naming a directory that does not exist,
        /// so entries without InstallLocation are never reported.
        /// </summary>
        private void ScanUninstallKeys(List<RegistryIssueVM> list)
        {
            using var lmKey = Registry.LocalMachine;
            var uninstallPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallPaths)
            {
                using var key = lmKey.OpenSubKey(path);
                if (key == null) continue;

                foreach (var subName in key.GetSubKeyNames())
                {
                    // Subkeys are opened read-only; a subkey that returns null is skipped.
                    using var subKey = key.OpenSubKey(subName);
                    if (subKey == null) continue;

                    var displayName = subKey.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrEmpty(displayName)) continue;

                    var installLocation = subKey.GetValue("InstallLocation")?.ToString();
                    // For example, an InstallLocation of C:\Apps\Old whose folder was removed
                    // gives a Low issue that deletes the whole uninstall entry.
                    if (!string.IsNullOrEmpty(installLocation) && !Directory.Exists(installLocation))
                    {
                        // SubKey holds the path relative to HKLM, which FixIssue splits at the
                        // last backslash into the parent key and the entry name.
                        list.Add(new RegistryIssueVM
                        {
                            Description = $"Programme désinstallé orphelin : {displayName}",
                            RegistryKey = $@"HKLM\{path}\{subName}",
                            Detail = $"Répertoire introuvable : {installLocation}",
                            Severity = IssueSeverity.Low,
                            FixAction = "delete_key",
                            RootHive = "HKLM",
                            SubKey = $@"{path}\{subName}",
                            ValueName = ""
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Walks the top-level HKCR keys whose names begin with a dot, and reports an extension
        /// whose default value names a ProgId with no key of its own.
        /// </summary>
        private void ScanFileAssociations(List<RegistryIssueVM> list)
        {
            using var classesRoot = Registry.ClassesRoot;
            int count = 0;
            // Check common file extensions with invalid ProgIds (limit to 200 for performance)
            foreach (var name in classesRoot.GetSubKeyNames().Where(n => n.StartsWith(".")).Take(200))
            {
                // The check runs before an issue is added, so this scan can record at most 51
                // issues.
                if (count > 50) break;
                
                using var ext = classesRoot.OpenSubKey(name);
                if (ext == null) continue;
                
                // GetValue("") reads the key's default value, which is taken as the ProgId the
                // extension points to.
                var progId = ext.GetValue("")?.ToString();
                if (string.IsNullOrEmpty(progId)) continue;
                
                // The ProgId is looked up as a top-level HKCR key, and a null result means the
                // extension is reported.
                using var progIdKey = classesRoot.OpenSubKey(progId);
                if (progIdKey == null)
                {
                    // ValueName is empty, so the delete_value fix clears the extension's default
                    // value instead of removing the extension key.
                    list.Add(new RegistryIssueVM
                    {
                        Description = $"Extension sans application : {name}",
                        RegistryKey = $@"HKCR\{name}",
                        Detail = $"ProgId introuvable : {progId}",
                        Severity = IssueSeverity.Low,
                        FixAction = "delete_value",
                        RootHive = "HKCR",
                        SubKey = name,
                        ValueName = ""
                    });
                    count++;
                }
            }
        }

        /// <summary>
        /// Fixes run on a worker thread, one item at a time. If FixIssue throws, the item is
        /// recorded in failed and the loop moves on to the next one.
        /// </summary>
        public async Task FixSelectedAsync()
        {
            IsFixing = true;
            StatusText = "Correction en cours...";
            int fixedCount = 0;
            var failed = new List<RegistryIssueVM>();

            // The selection is copied on the UI thread, so the worker never enumerates the
            // observable collection.
            var toFix = Issues.Where(i => i.Selected).ToList();

            await Task.Run(() =>
            {
                foreach (var issue in toFix)
                {
                    try
                    {
                        // FixIssue returns quietly for an unknown hive or a missing key, and such
                        // items still count as fixed here.
                        FixIssue(issue);
                        fixedCount++;
                    }
                    catch { failed.Add(issue); }
                }
            });

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Issues whose FixIssue threw, such as an HKLM key without administrator rights,
                // stay listed; the others leave the list.
                foreach (var issue in toFix.Except(failed)) Issues.Remove(issue);
                // fixedCount counts the items whose FixIssue did not throw, whether or not
                // anything was actually deleted.
                StatusText = $"✓ {fixedCount} problèmes corrigés";
                OnPropertyChanged(nameof(CanFix));
            });

            IsFixing = false;
        }

        /// <summary>
        /// Maps RootHive to a base key and carries out FixAction; an unrecognised hive or action
        /// leaves the registry unchanged.
        /// </summary>
        private void FixIssue(RegistryIssueVM issue)
        {
            if (!FileHelper.IsWindows) return;

            RegistryKey? rootKey = issue.RootHive switch
            {
                "HKCU" => Registry.CurrentUser,
                "HKLM" => Registry.LocalMachine,
                "HKCR" => Registry.ClassesRoot,
                _ => null
            };

            if (rootKey == null) return;

            if (issue.FixAction == "delete_value")
            {
                // The key is opened writable, and a missing key yields null, so nothing is
                // deleted.
                using var key = rootKey.OpenSubKey(issue.SubKey, true);
                // With false as the second argument, a value that is already gone raises no
                // exception.
                key?.DeleteValue(issue.ValueName, false);
            }
            else if (issue.FixAction == "delete_key")
            {
                // The subkey is split at its last backslash: SOFTWARE\X\Uninstall\App gives parent
                // SOFTWARE\X\Uninstall and keyName App.
                var parentPath = Path.GetDirectoryName(issue.SubKey);
                var keyName = Path.GetFileName(issue.SubKey);
                if (parentPath != null && keyName != null)
                {
                    using var parent = rootKey.OpenSubKey(parentPath, true);
                    // DeleteSubKeyTree removes the key with all its children, and false means an
                    // absent key is not treated as an error.
                    parent?.DeleteSubKeyTree(keyName, false);
                }
            }
        }
    }
}
