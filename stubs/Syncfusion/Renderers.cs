// Stand-in : les dessinateurs de cellules de Syncfusion Essential Studio Windows Forms (produit payant,
// non servi ici), Syncfusion.WinForms.DataGrid.Renderers. Un dessinateur posé dans SfDataGrid.CellRenderers
// sous le genre d'une colonne ("TextBox", "Numeric", "DateTime", "CheckBox"...) dessine ses cellules
// (événement CellPainting du DataGridView) ; sans lui, le DataGridView dessine.
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace Syncfusion.WinForms.DataGrid.Renderers
{
    /// <summary>Base des dessinateurs : fond, puis texte aligné dans ses marges.</summary>
    public abstract class GridCellRendererBase
    {
        internal void Rendu(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style,
            DataColumnBase column, RowColumnIndex rowColumnIndex)
            => OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);

        protected virtual void OnRender(Graphics paint, Rectangle cellRect, string cellValue, CellStyleInfo style,
            DataColumnBase column, RowColumnIndex rowColumnIndex)
        {
            using (SolidBrush fond = new(style.BackColor))
                paint.FillRectangle(fond, cellRect);
            Padding m = style.TextMargins;
            Rectangle r = new(cellRect.X + m.Left, cellRect.Y + m.Top,
                cellRect.Width - m.Horizontal, cellRect.Height - m.Vertical);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | (style.HorizontalAlignment == HorizontalAlignment.Right ? TextFormatFlags.Right
                   : style.HorizontalAlignment == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
                   : TextFormatFlags.Left)
                | (style.VerticalAlignment == System.Windows.Forms.VisualStyles.VerticalAlignment.Top ? TextFormatFlags.Top
                   : style.VerticalAlignment == System.Windows.Forms.VisualStyles.VerticalAlignment.Bottom ? TextFormatFlags.Bottom
                   : TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(paint, cellValue, style.GetFont(), r, style.TextColor, flags);
        }
    }

    public class GridTextBoxCellRenderer : GridCellRendererBase { }
    public class GridNumericCellRenderer : GridCellRendererBase { }
    public class GridDateTimeCellRenderer : GridCellRendererBase { }
    public class GridCheckBoxCellRenderer : GridCellRendererBase { }
    public class GridComboBoxCellRenderer : GridCellRendererBase { }
    public class GridTableSummaryCellRenderer : GridCellRendererBase { }

    /// <summary>Les dessinateurs posés sur une grille, par genre de cellule.</summary>
    public class GridCellRendererCollection
    {
        private readonly Dictionary<string, GridCellRendererBase> _dessinateurs = new();

        public GridCellRendererBase this[string key]
        {
            set => _dessinateurs[key] = value;
        }

        internal GridCellRendererBase? Trouve(string genre) => _dessinateurs.TryGetValue(genre, out var d) ? d : null;
    }
}
