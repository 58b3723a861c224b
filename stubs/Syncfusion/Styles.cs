// Stand-in : le style d'une cellule de Syncfusion Essential Studio Windows Forms (produit payant, non servi ici),
// Syncfusion.WinForms.DataGrid.Styles. La grille le remplit depuis le style de cellule du DataGridView,
// le passe à QueryCellStyle et aux dessinateurs de cellules, puis l'applique.
using System.Runtime.CompilerServices;
using System.Windows.Forms.VisualStyles;

namespace Syncfusion.WinForms.DataGrid.Styles
{
    /// <summary>Style d'une cellule : couleurs, police, alignements, marges.</summary>
    public class CellStyleInfo
    {
        private HorizontalAlignment _horizontal = HorizontalAlignment.Left;
        private readonly Font? _police;   // police de la grille, que Font rend grasse au besoin

        internal CellStyleInfo() { }
        internal CellStyleInfo(Font police) => _police = police;

        public Color BackColor { get; set; } = Color.White;
        public Color TextColor { get; set; } = SystemColors.ControlText;
        public GridFontInfo Font { get; } = new GridFontInfo();
        public Padding TextMargins { get; set; } = new Padding(3, 0, 3, 0);
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;

        public HorizontalAlignment HorizontalAlignment
        {
            get => _horizontal;
            set { _horizontal = value; HasHorizontalAlignment = true; }
        }

        /// <summary>true si l'alignement horizontal a été donné (sinon, celui par défaut du dessinateur).</summary>
        public bool HasHorizontalAlignment { get; internal set; }

        /// <summary>La police de la cellule : celle de la grille, grasse si Font.Bold.</summary>
        public Font GetFont()
        {
            Font police = _police ?? Control.DefaultFont;
            return Font.Bold && !police.Bold ? GridFontInfo.Gras(police) : police;
        }
    }

    /// <summary>Attributs de police d'une cellule.</summary>
    public class GridFontInfo
    {
        private static readonly ConditionalWeakTable<Font, Font> _gras = new();

        public bool Bold { get; set; }

        /// <summary>La variante grasse d'une police, créée une fois.</summary>
        internal static Font Gras(Font police) => _gras.GetValue(police, p => new Font(p, p.Style | FontStyle.Bold));
    }
}
