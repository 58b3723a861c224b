/*
 * Gives Syncfusion the French text of a label by looking its name up in a fixed table. Syncfusion
 * calls GetLocalizedString with the name of a label from its sorting, filtering or search menus; a
 * listed name returns the French text, and any other name returns an empty string. The culture
 * argument and the object argument play no part, so the same French text comes back whatever
 * culture Syncfusion passes.
 */
using System.Globalization;
using Syncfusion.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Les textes des contrôles Syncfusion (tri, filtres et recherche des tables) en français,
/// donnés à Syncfusion au démarrage (LocalizationProvider.Provider).
/// </summary>
public class TraductionSyncfusion : ILocalizationProvider
{
    /// <summary>
    /// The keys are Syncfusion's label names, and the dictionary uses its default comparer, which
    /// is ordinal and case-sensitive: "ClearFilter" finds "Effacer le filtre", but "clearfilter"
    /// finds nothing and gets the empty string. Because the field is static, the table is built
    /// once and shared by every instance of the provider.
    /// </summary>
    private static readonly Dictionary<string, string> Textes = new()
    {
        ["SortStringAscending"] = "Trier de A à Z",
        ["SortStringDescending"] = "Trier de Z à A",
        ["SortNumberAscending"] = "Trier du plus petit au plus grand",
        ["SortNumberDescending"] = "Trier du plus grand au plus petit",
        ["SortDateAscending"] = "Trier du plus ancien au plus récent",
        ["SortDateDescending"] = "Trier du plus récent au plus ancien",
        ["ClearFilter"] = "Effacer le filtre",
        ["TextFilters"] = "Filtres textuels",
        ["NumberFilters"] = "Filtres numériques",
        ["DateFilters"] = "Filtres chronologiques",
        ["SelectAll"] = "(Tout sélectionner)",
        ["Blanks"] = "(Vides)",
        ["Search"] = "Rechercher",
        ["NoMatches"] = "Aucun résultat",
        ["OK"] = "OK",
        ["Cancel"] = "Annuler",
        ["Equals"] = "Est égal à",
        ["DoesNotEqual"] = "Est différent de",
        ["BeginsWith"] = "Commence par",
        ["EndsWith"] = "Se termine par",
        ["Contains"] = "Contient",
        ["DoesNotContain"] = "Ne contient pas",
        ["LessThan"] = "Inférieur à",
        ["LessThanOrEqual"] = "Inférieur ou égal à",
        ["GreaterThan"] = "Supérieur à",
        ["GreaterThanOrEqual"] = "Supérieur ou égal à",
        ["Before"] = "Avant",
        ["BeforeOrEqual"] = "Avant ou égal à",
        ["After"] = "Après",
        ["AfterOrEqual"] = "Après ou égal à",
        ["Empty"] = "Est vide",
        ["NotEmpty"] = "N'est pas vide",
        ["Null"] = "Est nul",
        ["NotNull"] = "N'est pas nul",
        ["And"] = "Et",
        ["Or"] = "Ou",
        ["ShowRowsWhere"] = "Afficher les lignes où :",
        ["AdvancedFilter"] = "Filtre avancé",
        ["GroupDropAreaText"] = "Faites glisser ici l'en-tête d'une colonne pour grouper par cette colonne",
    };

    /// <summary>Le texte français d'un libellé Syncfusion ; vide pour un libellé non traduit (Syncfusion garde alors le sien).</summary>
    public string GetLocalizedString(CultureInfo culture, string name, object obj)
        => name != null && Textes.TryGetValue(name, out string? texte) ? texte : string.Empty;
}
