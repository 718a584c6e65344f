using System.Collections.Generic;
using System.Linq;

namespace LCleanerGUI.Core;

/// <summary>
/// Résultat d'une analyse par module : liste d'éléments + métadonnées d'affichage.
/// </summary>
public class ScanResult
{
    /// <summary>Nom de la catégorie affichée (ex. "Base Système").</summary>
    public string Category { get; set; } = "";
    /// <summary>Icône (caractère Segoe MDL2 / glyphe) affichée en tête de carte.</summary>
    public string Icon { get; set; } = "●";
    /// <summary>Éléments analysés.</summary>
    public List<CleanItem> Items { get; set; } = new();
    /// <summary>Message d'erreur si le module a échoué (scan/clean).</summary>
    public string? Error { get; set; }
    /// <summary>Taille totale estimée de tous les éléments (octets).</summary>
    public long TotalSize => Items.Sum(i => i.Size);
    /// <summary>Nombre d'éléments.</summary>
    public int Count => Items.Count;
}
