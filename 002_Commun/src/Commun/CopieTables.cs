/*
 * A global message filter that, on each right mouse button press, walks from the control under the
 * pointer up through its parents to the first DataGridView or SfDataGrid and equips that grid. The
 * grid gets a click handler that stores the formatted text of the right-clicked cell in the shared
 * static _texte. Its context menu gets a "Copier" item, inserted when the menu first opens, that
 * puts that text on the clipboard. Installe must be called for the filter to run. PreFilterMessage
 * clears _texte before the grid handles the press, so the item copies nothing when the press is
 * outside a data cell.
 */
namespace ZalriTix.Commun;

using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using SfDataGrid = Syncfusion.WinForms.DataGrid.SfDataGrid;

/// <summary>Copier la cellule pointée dans le presse-papiers (menu clic droit sur les tables). Filtre de message global.</summary>
public sealed class CopieTables : IMessageFilter
{
    private const int WM_RBUTTONDOWN = 0x204;
    /// <summary>
    /// Tag put on the inserted item and separator so that Opening can tell they are already present
    /// and does not add them twice.
    /// </summary>
    private const string Marque = "COPIER_CASE";
    private static string _texte = "";
    /// <summary>
    /// Grids that already have their click handler; each is removed on Disposed so that the set
    /// does not keep disposed grids.
    /// </summary>
    private static readonly HashSet<Control> _tables = new HashSet<Control>();
    private static readonly HashSet<ContextMenuStrip> _menus = new HashSet<ContextMenuStrip>();

    public static void Installe() => Application.AddMessageFilter(new CopieTables());

    public bool PreFilterMessage(ref Message m)
    {
        // Every path returns false, so the message still reaches the control; the filter only
        // observes.
        if (m.Msg != WM_RBUTTONDOWN) return false;
        try
        {
            _texte = "";
            // The handle under the pointer may belong to a child control of the grid, so the loop
            // climbs parents until it reaches a grid or runs out.
            for (Control? c = Control.FromHandle(m.HWnd); c != null; c = c.Parent)
            {
                if (c is DataGridView g) { Equipe(g); break; }
                if (c is SfDataGrid t) { Equipe(t); break; }
            }
        }
        catch (Exception) { }
        return false;
    }

    private static void Equipe(DataGridView g)
    {
        // Equipe runs on every right press, but Add returns false for a grid it already holds, so
        // the handlers are attached only once.
        if (_tables.Add(g))
        {
            // Header cells have index -1 and are skipped, which leaves _texte empty.
            g.CellMouseDown += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0) _texte = Texte(g.Rows[e.RowIndex].Cells[e.ColumnIndex].FormattedValue); };
            g.Disposed += (s, e) => _tables.Remove(g);
        }
        g.ContextMenuStrip ??= new ContextMenuStrip { Font = Theme.Police };
        Accroche(g.ContextMenuStrip);
    }

    private static void Equipe(SfDataGrid t)
    {
        if (_tables.Add(t))
        {
            t.CellClick += (s, e) =>
            {
                // Only default data rows with a mapped column set the text; header, caption and
                // other rows leave it empty.
                if (e.MouseEventArgs.Button != MouseButtons.Right || e.DataRow == null || e.DataColumn?.GridColumn == null) return;
                if (e.DataRow.RowType != RowType.DefaultRow || t.View == null) return;
                _texte = Texte(t.View.GetPropertyAccessProvider().GetFormattedValue(e.DataRow.RowData, e.DataColumn.GridColumn.MappingName));
            };
            t.Disposed += (s, e) => _tables.Remove(t);
        }
        // RecordContextMenu is hooked when present; a ContextMenuStrip is created only when
        // neither menu exists, and any ContextMenuStrip is hooked as well.
        if (t.RecordContextMenu != null) Accroche(t.RecordContextMenu);
        else if (t.ContextMenuStrip == null) t.ContextMenuStrip = new ContextMenuStrip { Font = Theme.Police };
        if (t.ContextMenuStrip != null) Accroche(t.ContextMenuStrip);
    }

    /// <summary>
    /// Null and DBNull give ""; other values are converted and trimmed.
    /// </summary>
    private static string Texte(object? v) => (v == null || v is DBNull) ? "" : Convert.ToString(v)?.Trim() ?? "";

    private static void Accroche(ContextMenuStrip menu)
    {
        if (!_menus.Add(menu)) return;
        menu.Opening += (s, e) =>
        {
            if (!menu.Items.Cast<ToolStripItem>().Any(i => Equals(i.Tag, Marque)))
            {
                ToolStripMenuItem a = new ToolStripMenuItem("Copier") { Tag = Marque };
                // An empty _texte makes the click do nothing, and clipboard errors are ignored.
                a.Click += (s2, e2) => { if (_texte != "") try { Clipboard.SetText(_texte); } catch (Exception) { } };
                menu.Items.Insert(0, a);
                // A separator is added only when the menu had other items; an empty menu gets just
                // "Copier".
                if (menu.Items.Count > 1) menu.Items.Insert(1, new ToolStripSeparator { Tag = Marque });
            }
            // If opening arrives cancelled and the menu holds only the marked items, the cancel is
            // lifted so that "Copier" still shows.
            if (e.Cancel && menu.Items.Cast<ToolStripItem>().All(i => Equals(i.Tag, Marque))) e.Cancel = false;
        };
        menu.Disposed += (s, e) => _menus.Remove(menu);
    }
}
