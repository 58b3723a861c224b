using System.Data;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;

namespace ZalriTix.Commun;

/// <summary>
/// Alignement des cellules des grilles SfDataGrid : une seule fois pour l'ensemble
/// des feuilles.
///
/// 1) Selon le type de colonne de la grille :
///    - dates et cases à cocher                                 -> centré ;
///    - colonnes numériques à 0 décimale (N0) ou quantités      -> à droite ;
///    - autres colonnes numériques                              -> à gauche.
///
/// 2) Sinon, selon le type de la colonne du DataTable source :
///    - nombres entiers (int, long, short) -> à droite ;
///    - nombres décimaux                   -> à droite pour les quantités, sinon à gauche ;
///    - dates et heures                    -> centré.
/// </summary>
public static class CadrageCampinGest
{
    /// <summary>
    /// Colonnes (MappingName) explicitement numériques à 0 décimale malgré
    /// un type DataTable non canonique (double au lieu d'int au SQL).
    /// </summary>
    private static readonly HashSet<string> Quantites = new(StringComparer.OrdinalIgnoreCase)
    {
        "QUANTITE", "Q", "QTE", "NBREOCCUPANT", "NB_JOURS",
        "VALEURDEBUT", "VALEURFIN", "TAUXTVA", "TAUX"
    };

    /// <summary>
    /// À appeler plus tôt dans la phase d'init de la feuille de la grille t.
    /// Recadre aussi à chaque changement de source (Rechercher, navigation).
    /// </summary>
    public static void Applique(SfDataGrid t)
    {
        if (t is null) return;
        Cadre(t);
        // Each call subscribes one more handler, so the grid is realigned after every source
        // change. Call it once per grid.
        t.DataSourceChanged += delegate (object? s, DataSourceChangedEventArgs e) { Cadre(t); };
    }

    private static void Cadre(SfDataGrid t)
    {
        // A DataView is read through its table. Any other source gives null, which leaves only the
        // grid-column rules.
        DataTable? src = t.DataSource as DataTable ?? (t.DataSource as DataView)?.Table;
        var cols = t.Columns;
        if (cols is null) return;

        foreach (var c in cols)
        {
            // 1) Type de la colonne de la grille.
            HorizontalAlignment? a = null;
            if (c is GridDateTimeColumn || c is GridCheckBoxColumn)
            {
                a = HorizontalAlignment.Center;
            }
            else if (c is GridNumericColumn num)
            {
                // Without number format info, the column counts as 2 decimals, so it goes right
                // only for N0 or a listed quantity.
                bool droite = (num.NumberFormatInfo?.NumberDecimalDigits ?? 2) == 0
                    || num.Format == "N0"
                    || Quantites.Contains(c.MappingName ?? "");
                a = droite ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
            else if (src != null && c.MappingName != null && src.Columns.Contains(c.MappingName))
            {
                // 2) Type du DataTable (les libellés texte restent à gauche).
                Type tp = src.Columns[c.MappingName].DataType;
                if (tp == typeof(int) || tp == typeof(long) || tp == typeof(short))
                    a = HorizontalAlignment.Right;
                else if (tp == typeof(decimal) || tp == typeof(double) || tp == typeof(float))
                    a = Quantites.Contains(c.MappingName) ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                else if (tp == typeof(DateTime) || tp == typeof(TimeSpan))
                    a = HorizontalAlignment.Center;
            }

            if (a is not null)
                c.CellStyle.HorizontalAlignment = a.Value;
        }
    }
}
