using LCleanerGUI.Core;

namespace LCleanerGUI.ViewModels;

/// <summary>
/// The privacy traces page: the cleaner's scan and clean fixed on PrivacyCleaner, under the names
/// this view binds (IsBusy, Status, TotalSizeText).
/// </summary>
public class PrivacyViewModel : CleanerViewModel
{
    /// <summary>PrivacyCleaner's place in CleanerViewModel's module list.</summary>
    private const int PrivacyModule = 3;

    public PrivacyViewModel()
    {
        SelectedModuleIndex = PrivacyModule;
        StatusText = "Cliquez sur « Analyser les traces » pour rechercher les traces d'activité";
        // Each name the view binds is raised again when the base member it reads changes.
        PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(IsScanning) or nameof(IsCleaning): OnPropertyChanged(nameof(IsBusy)); break;
                case nameof(StatusText): OnPropertyChanged(nameof(Status)); break;
                case nameof(TotalSelected): OnPropertyChanged(nameof(TotalSizeText)); break;
            }
        };
    }

    public bool IsBusy => IsScanning || IsCleaning;
    public string Status => StatusText;
    /// <summary>Every row stays selected on this page, so the selected total is the whole scan.</summary>
    public string TotalSizeText => FileHelper.FormatSize(TotalSelected);
}
