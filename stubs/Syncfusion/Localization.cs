// Stand-in : la traduction des textes des contrôles de Syncfusion Essential Studio Windows Forms
// (produit payant, non servi ici), Syncfusion.Windows.Forms.LocalizationProvider.
using System.Globalization;

namespace Syncfusion.Windows.Forms
{
    /// <summary>Fournit le texte traduit d'un libellé des contrôles.</summary>
    public interface ILocalizationProvider
    {
        string GetLocalizedString(CultureInfo culture, string name, object obj);
    }

    /// <summary>Le fournisseur de traductions en place.</summary>
    public static class LocalizationProvider
    {
        public static ILocalizationProvider? Provider { get; set; }
    }
}
