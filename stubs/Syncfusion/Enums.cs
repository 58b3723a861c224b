// Stand-in : les énumérations de Syncfusion Essential Studio Windows Forms (produit payant, non servi ici)
// que le programme emploie (Syncfusion.WinForms.DataGrid.Enums, Syncfusion.WinForms.Input.Enums).
// Seules les valeurs employées sont là.

namespace Syncfusion.WinForms.DataGrid.Enums
{
    /// <summary>Genre d'une ligne de la grille.</summary>
    public enum RowType
    {
        /// <summary>Ligne d'en-tête des colonnes.</summary>
        HeaderRow,
        /// <summary>Ligne d'un enregistrement.</summary>
        DefaultRow
    }

    /// <summary>Choix des lignes : une seule, ou plusieurs (Ctrl et Maj).</summary>
    public enum GridSelectionMode
    {
        Single,
        Extended
    }

    /// <summary>Largeur d'une colonne : fixée, ou étirée sur la place restante.</summary>
    public enum AutoSizeColumnsMode
    {
        None,
        Fill
    }
}

namespace Syncfusion.WinForms.Input.Enums
{
    /// <summary>Modèle d'affichage d'une date (seul le format libre, Custom, est employé).</summary>
    public enum DateTimePattern
    {
        Custom
    }
}
