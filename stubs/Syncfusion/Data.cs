// Stand-in : la vue des données de SfDataGrid de Syncfusion Essential Studio Windows Forms (produit payant,
// non servi ici), Syncfusion.Data : lire la valeur mise en forme d'un champ d'un enregistrement.
using System.ComponentModel;
using Syncfusion.WinForms.DataGrid;

namespace Syncfusion.Data
{
    /// <summary>La vue des enregistrements d'une grille (SfDataGrid.View).</summary>
    public class CollectionViewAdv
    {
        private readonly SfDataGrid _grille;

        internal CollectionViewAdv(SfDataGrid grille) => _grille = grille;

        public ItemPropertiesProvider GetPropertyAccessProvider() => new ItemPropertiesProvider(_grille);
    }

    /// <summary>Accès aux champs des enregistrements.</summary>
    public class ItemPropertiesProvider
    {
        private readonly SfDataGrid _grille;

        internal ItemPropertiesProvider(SfDataGrid grille) => _grille = grille;

        /// <summary>La valeur du champ, au format de sa colonne s'il y en a un.</summary>
        public object? GetFormattedValue(object record, string propName)
        {
            object? v = TypeDescriptor.GetProperties(record)[propName]?.GetValue(record);
            string format = _grille.Columns.FirstOrDefault(c => c.MappingName == propName)?.Format ?? "";
            return format != "" && v is IFormattable f ? f.ToString(format, null) : v;
        }
    }
}
