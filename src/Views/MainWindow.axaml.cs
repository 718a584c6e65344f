using Avalonia.Controls;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using LCleanerGUI.ViewModels;

namespace LCleanerGUI.Views;

/// <summary>
/// The shell: a sidebar with one entry per page and the open page beside it. A page's view and
/// view model are created the first time it is opened and kept, so a page keeps its state (and
/// its running work) while the user looks elsewhere.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// View and Model are factories, so a page builds nothing until it is first opened.
    /// </summary>
    sealed record Page(string Key, string Title, string Icon, Func<Control> View, Func<ViewModelBase> Model);

    // Sidebar sections in order; an empty section name has no heading. Keys are the ones --shots
    // names its files after and the dashboard tiles' Tags.
    static readonly (string Section, Page[] Pages)[] Sections =
    {
        ("", new Page[]
        {
            new("dashboard", "Tableau de bord", "IcoHome", () => new DashboardView(), () => new DashboardViewModel()),
        }),
        ("NETTOYAGE", new Page[]
        {
            new("health", "Bilan de santé", "IcoPulse", () => new HealthCheckView(), () => new HealthCheckViewModel()),
            new("custom", "Nettoyage personnalisé", "IcoSparkle", () => new CustomCleanView(), () => new CustomCleanViewModel()),
            new("privacy", "Confidentialité", "IcoLock", () => new PrivacyView(), () => new PrivacyViewModel()),
            new("duplicates", "Doublons", "IcoCopy", () => new DuplicateFinderView(), () => new DuplicateFinderViewModel()),
            new("registry", "Registre", "IcoList", () => new RegistryView(), () => new RegistryViewModel()),
            new("wiper", "Effacement sécurisé", "IcoTrash", () => new DriveWiperView(), () => new DriveWiperViewModel()),
        }),
        ("SYSTÈME", new Page[]
        {
            new("sysinfo", "Informations système", "IcoInfo", () => new SystemInfoView(), () => new SystemInfoViewModel()),
            new("optimizer", "Optimisation", "IcoBolt", () => new OptimizerView(), () => new OptimizerViewModel()),
            new("startup", "Démarrage", "IcoPower", () => new StartupView(), () => new StartupViewModel()),
            new("uninstall", "Désinstallation", "IcoBox", () => new UninstallView(), () => new UninstallViewModel()),
            new("updater", "Mises à jour", "IcoDownload", () => new UpdaterView(), () => new UpdaterViewModel()),
            new("scheduler", "Planification", "IcoClock", () => new SchedulerView(), () => new SchedulerViewModel()),
        }),
        ("DISQUES ET DONNÉES", new Page[]
        {
            new("analyzer", "Analyse de l'espace", "IcoChart", () => new DiskAnalyzerView(), () => new DiskAnalyzerViewModel()),
            new("partition", "Disques et partitions", "IcoDrive", () => new PartitionView(), () => new PartitionViewModel()),
            new("backup", "Sauvegarde", "IcoShield", () => new BackupView(), () => new BackupViewModel()),
            new("recovery", "Récupération", "IcoRestore", () => new RecoveryView(), () => new RecoveryViewModel()),
            new("diskimage", "Image disque", "IcoLayers", () => new DiskImageView(), () => new DiskImageViewModel()),
            new("sync", "Synchronisation", "IcoSync", () => new SyncView(), () => new SyncViewModel()),
            new("repair", "Réparation de support", "IcoAid", () => new RepairView(), () => new RepairViewModel()),
        }),
    };

    // Options sits apart, at the foot of the sidebar.
    static readonly Page OptionsPage = new("options", "Options", "IcoSliders", () => new OptionsView(), () => new OptionsViewModel());

    /// <summary>
    /// NavButton fills this, so Open knows only the keys that have a sidebar button.
    /// </summary>
    readonly Dictionary<string, Page> _pages = new();
    /// <summary>
    /// Entries are never removed: an opened view and its view model live as long as the window.
    /// </summary>
    readonly Dictionary<string, Control> _opened = new();
    readonly List<Button> _navButtons = new();

    public MainWindow()
    {
        InitializeComponent();
        foreach (var (section, pages) in Sections)
        {
            if (section != "")
                Nav.Children.Add(new TextBlock { Text = section, Classes = { "GroupLabel" }, Margin = new(10, 12, 0, 4) });
            foreach (var page in pages) Nav.Children.Add(NavButton(page));
        }
        // Options goes through NavButton too, so Open("options") works and its button gets
        // highlighted.
        NavFooter.Children.Add(NavButton(OptionsPage));
        // This must come after the buttons are built, since Open looks pages up in _pages and
        // marks the Active button from _navButtons.
        Open("dashboard");
    }

    /// <summary>Shows the page with this key, creating it on first use; unknown keys are ignored.</summary>
    public void Open(string key)
    {
        if (!_pages.TryGetValue(key, out var page)) return;
        if (!_opened.TryGetValue(key, out var view))
        {
            view = page.View();
            var model = page.Model();
            // Only the dashboard receives Open, which its tiles use to switch pages by key.
            if (model is DashboardViewModel dashboard) dashboard.Navigate = Open;
            // The DataContext is set before the view is hosted, so its bindings start against the
            // model.
            view.DataContext = model;
            _opened[key] = view;
        }
        PageHost.Content = view;
        PageTitle.Text = page.Title;
        // Tag holds the key, so only the open page's button carries "Active".
        foreach (var b in _navButtons) b.Classes.Set("Active", Equals(b.Tag, key));
    }

    Button NavButton(Page page)
    {
        // A key registered twice replaces the earlier page, so the later one wins.
        _pages[page.Key] = page;
        var icon = new Path
        {
            Data = (Geometry)this.FindResource(page.Icon)!,
            Classes = { "Ico" },
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new TextBlock { Text = page.Title, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        var button = new Button
        {
            Classes = { "Nav" },
            Tag = page.Key,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11, Children = { icon, label } },
        };
        button.Click += (_, _) => Open(page.Key);
        _navButtons.Add(button);
        return button;
    }
}
