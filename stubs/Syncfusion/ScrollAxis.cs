// Stand-in : l'axe de défilement des lignes et l'adresse d'une cellule de Syncfusion Essential Studio
// Windows Forms (produit payant, non servi ici), Syncfusion.WinForms.GridCommon.ScrollAxis.
// Les lignes y sont numérotées comme chez Syncfusion : 0 est l'en-tête, l'enregistrement i est la ligne i + 1.
using Syncfusion.WinForms.DataGrid;

namespace Syncfusion.WinForms.GridCommon.ScrollAxis
{
    /// <summary>Adresse d'une cellule (ligne 0 = en-tête).</summary>
    public readonly struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex)
        {
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
        }

        public int RowIndex { get; }
        public int ColumnIndex { get; }
    }

    /// <summary>L'axe des lignes de la table : ce qui est visible, amener une ligne en vue.</summary>
    public class ScrollAxisBase
    {
        private readonly TableControl _table;

        internal ScrollAxisBase(TableControl table)
        {
            _table = table;
            table.Scroll += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Le défilement a changé.</summary>
        public event EventHandler? Changed;

        /// <summary>true si la ligne est affichée, même en partie.</summary>
        public bool IsLineVisible(int lineIndex)
        {
            return lineIndex == 0 ? _table.ColumnHeadersVisible : _table.GetRowRectangle(lineIndex, false).Height > 0;
        }

        /// <summary>Fait défiler juste ce qu'il faut pour que la ligne soit affichée en entier.</summary>
        public void ScrollInView(int lineIndex)
        {
            int i = lineIndex - 1;
            if (i < 0 || i >= _table.RowCount) return;
            int premiere = _table.PremiereLigne;
            int affichees = Math.Max(1, _table.DisplayedRowCount(false));
            if (premiere < 0 || i < premiere) _table.Defile(i);
            else if (i >= premiere + affichees) _table.Defile(Math.Max(0, i - affichees + 1));
        }
    }
}
