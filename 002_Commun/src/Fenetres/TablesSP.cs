/*
 * Builds Syncfusion data grids for table screens and reads or sets their selection through a
 * numeric key column. Table creates the grid with fixed columns, styles it and adds it to the
 * parent. Id and Selectionne both expect the grid to be bound to a DataTable whose rows come
 * through as DataRowView. Id reads the key of the selected row, and Selectionne finds a row by
 * key, selects it and scrolls to it.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;

namespace ZalriTix.Fenetres
{
    // Aides des écrans tables SP_ : grille au thème SoftyGest, colonnes et sélection.
    internal static class TablesSP
    {
        // Grille Syncfusion (standard SoftyGest) : colonnes (colonne, en-tête, largeur, 0 = étirée, format si date).
        public static SfDataGrid Table(Control parent, int x, int y, int l, int h, AnchorStyles ancre, params (string col, string titre, int largeur, string format)[] colonnes)
        {
            var t = new SfDataGrid
            {
                Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(l, h),
                AutoGenerateColumns = false, Anchor = ancre
            };
            t.BeginInit();
            foreach (var (col, titre, largeur, fmt) in colonnes)
            {
                // A non-null format gives a date column with a custom pattern, and a null format
                // gives a plain text column.
                GridColumn c = fmt != null
                    ? new GridDateTimeColumn { MappingName = col, HeaderText = titre, Pattern = Syncfusion.WinForms.Input.Enums.DateTimePattern.Custom, Format = fmt }
                    : new GridTextColumn { MappingName = col, HeaderText = titre };
                // A width of 0 or less makes the column fill the remaining space.
                if (largeur > 0) c.Width = largeur;
                else c.AutoSizeColumnsMode = Syncfusion.WinForms.DataGrid.Enums.AutoSizeColumnsMode.Fill;
                t.Columns.Add(c);
            }
            t.EndInit();
            Theme.StyleTable(t);
            CadrageCampinGest.Applique(t);
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Returns 0 when nothing is selected, when the selection is not a DataRowView, or when the
        /// key cell is DBNull.
        /// </summary>
        public static long Id(SfDataGrid t, string col) => t.SelectedItem is DataRowView r && r[col] is not DBNull ? Convert.ToInt64(r[col]) : 0;

        public static void Selectionne(SfDataGrid t, string col, long id)
        {
            if (t.DataSource is not DataTable dt) return;
            // Searches the default view, so any sort or filter on it applies, and the first match
            // wins when keys repeat.
            var r = dt.DefaultView.Cast<DataRowView>().FirstOrDefault(x => x[col] is not DBNull && Convert.ToInt64(x[col]) == id);
            if (r == null) return;
            t.SelectedItem = r;
            // The row's position in the view is turned into a grid row index before scrolling.
            int i = dt.DefaultView.Cast<DataRowView>().ToList().IndexOf(r);
            if (i >= 0) t.TableControl.ScrollRows.ScrollInView(DataGridIndexResolver.ResolveToRowIndex(t.TableControl, i));
        }

    }
}
