// Stand-in : les colonnes de SfDataGrid de Syncfusion Essential Studio Windows Forms (produit payant,
// non servi ici), Syncfusion.WinForms.DataGrid. Chaque GridColumn devient une colonne du DataGridView
// de la table (TableControl) ; ses réglages faits après coup y sont reportés.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.Input.Enums;

namespace Syncfusion.WinForms.DataGrid
{
    /// <summary>Une colonne de la grille : le champ affiché, son titre, sa largeur, son format.</summary>
    public abstract class GridColumn
    {
        private double _largeur = 100;
        private bool _visible = true;
        private AutoSizeColumnsMode _mode;

        /// <summary>La colonne du DataGridView qui la montre (null tant que la grille n'est pas construite).</summary>
        internal DataGridViewColumn? Colonne;

        /// <summary>Genre de cellule, clé de SfDataGrid.CellRenderers.</summary>
        internal abstract string CellType { get; }

        public string MappingName { get; set; } = "";
        public string HeaderText { get; set; } = "";
        public string Format { get; set; } = "";
        public bool AllowTextWrapping { get; set; }
        public CellStyleInfo CellStyle { get; } = new CellStyleInfo();

        public double Width
        {
            get => _largeur;
            set { _largeur = value; if (Colonne != null) Colonne.Width = Pixels; }
        }

        /// <summary>Largeur réelle, colonne étirée comprise.</summary>
        public double ActualWidth => Colonne?.Width ?? 0;

        public bool Visible
        {
            get => _visible;
            set { _visible = value; if (Colonne != null) Colonne.Visible = value; }
        }

        public AutoSizeColumnsMode AutoSizeColumnsMode
        {
            get => _mode;
            set
            {
                _mode = value;
                if (Colonne == null) return;
                Colonne.AutoSizeMode = value == AutoSizeColumnsMode.Fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                if (value != AutoSizeColumnsMode.Fill) Colonne.Width = Pixels;
            }
        }

        private int Pixels => Math.Max(2, (int)Math.Round(_largeur));

        /// <summary>Largeur changée à la souris : retenue sans être renvoyée au DataGridView.</summary>
        internal void LargeurLue(int pixels)
        {
            if (_mode != AutoSizeColumnsMode.Fill && pixels != Pixels) _largeur = pixels;
        }

        /// <summary>La colonne du DataGridView qui montre celle-ci.</summary>
        internal DataGridViewColumn Cree()
        {
            Colonne = new DataGridViewTextBoxColumn
            {
                Name = MappingName,
                DataPropertyName = MappingName,
                HeaderText = HeaderText != "" ? HeaderText : MappingName,
                SortMode = DataGridViewColumnSortMode.Programmatic,
                Visible = _visible,
                Width = Pixels,
                AutoSizeMode = _mode == AutoSizeColumnsMode.Fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
                Tag = this
            };
            Colonne.DefaultCellStyle.Format = Format;
            return Colonne;
        }
    }

    public class GridTextColumn : GridColumn
    {
        internal override string CellType => "TextBox";
    }

    public class GridDateTimeColumn : GridColumn
    {
        internal override string CellType => "DateTime";

        /// <summary>Custom : la date suit Format.</summary>
        public DateTimePattern Pattern { get; set; }
    }

    public class GridNumericColumn : GridColumn
    {
        internal override string CellType => "Numeric";

        public NumberFormatInfo? NumberFormatInfo { get; set; }
    }

    public class GridCheckBoxColumn : GridColumn
    {
        internal override string CellType => "CheckBox";
    }

    /// <summary>Les colonnes d'une grille : toute modification reconstruit celles du DataGridView.</summary>
    public class Columns : ObservableCollection<GridColumn>
    {
    }

    /// <summary>Un critère de tri : la colonne et le sens.</summary>
    public class SortColumnDescription
    {
        public string ColumnName { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>Les critères de tri d'une grille, dans l'ordre.</summary>
    public class SortColumnDescriptionCollection : ObservableCollection<SortColumnDescription>
    {
    }
}
