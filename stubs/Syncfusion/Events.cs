// Stand-in : les arguments des événements de SfDataGrid de Syncfusion Essential Studio Windows Forms
// (produit payant, non servi ici), Syncfusion.WinForms.DataGrid(.Events), avec les membres que lisent
// les gestionnaires du programme.
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Styles;

namespace Syncfusion.WinForms.DataGrid
{
    /// <summary>Une ligne de la grille : son genre et son enregistrement (un DataRowView).</summary>
    public class DataRowBase
    {
        internal DataRowBase(RowType rowType, object? rowData)
        {
            RowType = rowType;
            RowData = rowData;
        }

        public RowType RowType { get; }
        public object? RowData { get; }
    }

    /// <summary>Une colonne de la grille, vue depuis une cellule.</summary>
    public class DataColumnBase
    {
        internal DataColumnBase(GridColumn gridColumn) => GridColumn = gridColumn;

        public GridColumn GridColumn { get; }
    }
}

namespace Syncfusion.WinForms.DataGrid.Events
{
    /// <summary>Clic ou double-clic sur une cellule (en-tête compris).</summary>
    public class CellClickEventArgs : EventArgs
    {
        internal CellClickEventArgs(DataRowBase dataRow, DataColumnBase dataColumn, MouseEventArgs mouseEventArgs)
        {
            DataRow = dataRow;
            DataColumn = dataColumn;
            MouseEventArgs = mouseEventArgs;
        }

        public DataRowBase DataRow { get; }
        public DataColumnBase DataColumn { get; }
        public MouseEventArgs MouseEventArgs { get; }
    }

    /// <summary>Style d'une cellule demandé avant son dessin : le gestionnaire modifie Style.</summary>
    public class QueryCellStyleEventArgs : EventArgs
    {
        internal QueryCellStyleEventArgs(DataRowBase dataRow, CellStyleInfo style)
        {
            DataRow = dataRow;
            Style = style;
        }

        public DataRowBase DataRow { get; }
        public CellStyleInfo Style { get; }
    }

    /// <summary>La sélection a changé par la souris ou le clavier.</summary>
    public class SelectionChangedEventArgs : EventArgs
    {
    }

    /// <summary>La source de données a changé.</summary>
    public class DataSourceChangedEventArgs : EventArgs
    {
    }
}
