// Stand-in : la grille SfDataGrid de Syncfusion Essential Studio Windows Forms (produit payant, non servi ici),
// Syncfusion.WinForms.DataGrid, bâtie sur le DataGridView de Windows Forms (sa TableControl).
// Elle montre un DataTable (ou rien), choisit une ligne à la fois, trie par l'en-tête, défile,
// et rend ses événements (clic, double-clic, sélection, style de cellule, changement de source).
// Seuls les membres appelés par le programme sont là.
using System.ComponentModel;
using System.Data;
using System.Reflection;
using Syncfusion.Data;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Renderers;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;
using VerticalAlignment = System.Windows.Forms.VisualStyles.VerticalAlignment;

namespace Syncfusion.WinForms.DataGrid
{
    /// <summary>La grille : un DataGridView (TableControl) qui la remplit, piloté par ses colonnes.</summary>
    public class SfDataGrid : Control, ISupportInitialize
    {
        private object? _source;
        private DataRow? _choix;   // l'enregistrement choisi, retrouvé après chaque rechargement de la table
        private int _init;         // BeginInit en cours : les colonnes sont construites à EndInit
        private bool _sansTri;     // le tri attend le critère suivant

        public SfDataGrid()
        {
            TableControl = new TableControl(this) { Dock = DockStyle.Fill };
            Controls.Add(TableControl);
            CurrentCell = new CurrentCellManager(TableControl);
            Columns.CollectionChanged += (s, e) => { if (_init == 0) Construit(); };
            SortColumnDescriptions.CollectionChanged += (s, e) => { if (!_sansTri) Trie(); };

            TableControl.CellFormatting += Formate;
            TableControl.CellPainting += Peint;
            TableControl.CellMouseClick += (s, e) => Clic(CellClick, e);
            TableControl.CellMouseDoubleClick += (s, e) => Clic(CellDoubleClick, e);
            TableControl.CellMouseDown += (s, e) =>
            {
                // Le clic droit choisit la ligne, comme le gauche : le menu porte sur elle.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0 || TableControl.Rows[e.RowIndex].Selected) return;
                TableControl.ClearSelection();
                TableControl.CurrentCell = TableControl.Rows[e.RowIndex].Cells[e.ColumnIndex];
                TableControl.Rows[e.RowIndex].Selected = true;
            };
            TableControl.ColumnHeaderMouseClick += (s, e) =>
            {
                // Un clic sur l'en-tête trie la colonne, croissant puis décroissant.
                if (!AllowSorting || e.Button != MouseButtons.Left || e.ColumnIndex < 0
                    || TableControl.Columns[e.ColumnIndex].Tag is not GridColumn col) return;
                SortColumnDescription? avant = SortColumnDescriptions.FirstOrDefault(d => d.ColumnName == col.MappingName);
                _sansTri = true;
                SortColumnDescriptions.Clear();
                _sansTri = false;
                SortColumnDescriptions.Add(new SortColumnDescription
                {
                    ColumnName = col.MappingName,
                    SortDirection = avant?.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending
                });
            };
            TableControl.DataBindingComplete += (s, e) => { if (e.ListChangedType == ListChangedType.Reset) { Montre(_choix); LargeursMini(); } };
            TableControl.ColumnWidthChanged += (s, e) => (e.Column.Tag as GridColumn)?.LargeurLue(e.Column.Width);
            TableControl.SizeChanged += (s, e) => LargeursMini();
            TableControl.CellContextMenuStripNeeded += (s, e) => { if (e.RowIndex >= 0 && RecordContextMenu != null) e.ContextMenuStrip = RecordContextMenu; };
        }

        // ----- Événements

        public event EventHandler<CellClickEventArgs>? CellClick;
        public event EventHandler<CellClickEventArgs>? CellDoubleClick;
        /// <summary>La ligne choisie a changé, par la souris ou le clavier (pas par SelectedItem).</summary>
        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
        public event EventHandler<QueryCellStyleEventArgs>? QueryCellStyle;
        public event EventHandler<DataSourceChangedEventArgs>? DataSourceChanged;

        // ----- Données

        /// <summary>Un DataTable (ou un DataView), ou null : rien n'est alors affiché.</summary>
        public object? DataSource
        {
            get => _source;
            set
            {
                _source = value;
                _choix = null; // une nouvelle source arrive sans ligne choisie
                if (AutoGenerateColumns && Vue is DataView v)
                    foreach (DataColumn c in v.Table.Columns)
                        if (!Columns.Any(g => g.MappingName == c.ColumnName))
                            Columns.Add(new GridTextColumn { MappingName = c.ColumnName });
                if (SortColumnDescriptions.Count > 0) Trie();
                TableControl.DataSource = value;
                Montre(null);
                DataSourceChanged?.Invoke(this, new DataSourceChangedEventArgs());
            }
        }

        /// <summary>La vue des enregistrements, null sans source.</summary>
        public CollectionViewAdv? View => _source == null ? null : new CollectionViewAdv(this);

        /// <summary>L'enregistrement choisi (un DataRowView), ou null.</summary>
        public object? SelectedItem
        {
            get
            {
                DataGridViewRow? r = TableControl.CurrentRow is { Selected: true } c ? c
                    : TableControl.SelectedRows.Count > 0 ? TableControl.SelectedRows[0] : null;
                return r?.DataBoundItem;
            }
            set
            {
                _choix = (value as DataRowView)?.Row;
                Montre(_choix);
            }
        }

        // ----- Colonnes et lignes

        public Columns Columns { get; } = new Columns();

        /// <summary>true : une colonne texte est ajoutée pour chaque champ de la source qui n'en a pas.</summary>
        public bool AutoGenerateColumns { get; set; } = true;

        public bool AllowSorting { get; set; } = true;

        /// <summary>Une ligne à la fois (Single), ou plusieurs avec Ctrl et Maj (Extended).</summary>
        public GridSelectionMode SelectionMode
        {
            get => TableControl.MultiSelect ? GridSelectionMode.Extended : GridSelectionMode.Single;
            set => TableControl.MultiSelect = value == GridSelectionMode.Extended;
        }

        /// <summary>La remplaçante n'a pas de filtre par colonne : seule la valeur false est employée.</summary>
        public bool AllowFiltering { get; set; }

        public SortColumnDescriptionCollection SortColumnDescriptions { get; } = new SortColumnDescriptionCollection();

        public int RowHeight
        {
            get => TableControl.RowTemplate.Height;
            set
            {
                TableControl.RowTemplate.Height = value;
                foreach (DataGridViewRow r in TableControl.Rows) r.Height = value;
            }
        }

        public int HeaderRowHeight
        {
            get => TableControl.ColumnHeadersHeight;
            set => TableControl.ColumnHeadersHeight = value;
        }

        // ----- Parties

        /// <summary>La table elle-même : le DataGridView qui montre les lignes.</summary>
        public TableControl TableControl { get; }

        public GridCellRendererCollection CellRenderers { get; } = new GridCellRendererCollection();

        public CurrentCellManager CurrentCell { get; }

        /// <summary>Menu propre aux lignes d'enregistrement (sinon ContextMenuStrip).</summary>
        public ContextMenuStrip? RecordContextMenu { get; set; }

        public void BeginInit() => _init++;

        public void EndInit()
        {
            if (--_init == 0) Construit();
        }

        protected override void OnContextMenuStripChanged(EventArgs e)
        {
            base.OnContextMenuStripChanged(e);
            TableControl.ContextMenuStrip = ContextMenuStrip;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            TableControl.Focus();
        }

        // ----- Mécanique

        private DataView? Vue => _source as DataView ?? (_source as DataTable)?.DefaultView;

        private object? Enregistrement(int i) => Vue is DataView v && i < v.Count ? v[i] : null;

        /// <summary>Les colonnes du DataGridView, refaites d'après Columns.</summary>
        private void Construit()
        {
            TableControl.Columns.Clear();
            foreach (GridColumn c in Columns) TableControl.Columns.Add(c.Cree());
            Trie();
        }

        /// <summary>Une colonne étirée (Fill) garde au moins la largeur de son titre et de son contenu ; la grille défile alors de côté.
        /// Le DataGridView de Mono ne les mesure pas (GetPreferredWidth) et étire sans MinimumWidth : c'est fait ici.</summary>
        private void LargeursMini()
        {
            foreach (DataGridViewColumn c in TableControl.Columns)
            {
                if (c.Tag is not GridColumn { AutoSizeColumnsMode: AutoSizeColumnsMode.Fill }) continue;
                int l = TextRenderer.MeasureText(c.HeaderText, TableControl.ColumnHeadersDefaultCellStyle.Font ?? Font).Width;
                foreach (DataGridViewRow r in TableControl.Rows)
                    l = Math.Max(l, TextRenderer.MeasureText(Convert.ToString(r.Cells[c.Index].FormattedValue), c.InheritedStyle.Font ?? Font).Width);
                c.MinimumWidth = l + 12;
                int place = TableControl.ClientSize.Width - TableControl.Columns.Cast<DataGridViewColumn>().Where(x => x != c && x.Visible).Sum(x => x.Width);
                c.AutoSizeMode = place >= c.MinimumWidth ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
                if (c.Width < c.MinimumWidth) c.Width = c.MinimumWidth;
            }
        }

        /// <summary>Trie la vue selon SortColumnDescriptions et marque les en-têtes.</summary>
        private void Trie()
        {
            if (Vue is DataView v)
            {
                string tri = string.Join(", ", SortColumnDescriptions.Where(d => v.Table.Columns.Contains(d.ColumnName))
                    .Select(d => "[" + d.ColumnName + "]" + (d.SortDirection == ListSortDirection.Descending ? " DESC" : " ASC")));
                if (tri != v.Sort)
                {
                    v.Sort = tri;
                    Montre(_choix); // la table rechargée dans le nouvel ordre garde sa ligne choisie
                }
            }
            foreach (DataGridViewColumn c in TableControl.Columns)
            {
                SortColumnDescription? d = SortColumnDescriptions.FirstOrDefault(x => x.ColumnName == (c.Tag as GridColumn)?.MappingName);
                c.HeaderCell.SortGlyphDirection = d == null ? SortOrder.None
                    : d.SortDirection == ListSortDirection.Descending ? SortOrder.Descending : SortOrder.Ascending;
            }
        }

        /// <summary>Choisit la ligne de cet enregistrement, ou aucune.</summary>
        private void Montre(DataRow? ligne)
        {
            int i = -1;
            if (ligne != null && Vue is DataView v)
                for (int k = 0; k < v.Count && k < TableControl.RowCount; k++)
                    if (v[k].Row == ligne) { i = k; break; }
            TableControl.ClearSelection();
            if (i < 0)
            {
                TableControl.CurrentCell = null;
                return;
            }
            DataGridViewColumn? c = TableControl.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
            if (c != null) TableControl.CurrentCell = TableControl.Rows[i].Cells[c.Index];
            TableControl.Rows[i].Selected = true;
        }

        /// <summary>Après une action de la souris ou du clavier : SelectionChanged si la ligne choisie a changé.</summary>
        internal void Verifie()
        {
            DataRow? ligne = (SelectedItem as DataRowView)?.Row;
            if (ligne == _choix) return;
            _choix = ligne;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
        }

        private void Clic(EventHandler<CellClickEventArgs>? evenement, DataGridViewCellMouseEventArgs e)
        {
            if (evenement == null || e.ColumnIndex < 0 || TableControl.Columns[e.ColumnIndex].Tag is not GridColumn col) return;
            DataRowBase ligne = e.RowIndex < 0 ? new DataRowBase(RowType.HeaderRow, null)
                : new DataRowBase(RowType.DefaultRow, Enregistrement(e.RowIndex));
            evenement(this, new CellClickEventArgs(ligne, new DataColumnBase(col), e));
        }

        /// <summary>Style d'une cellule : alignement de sa colonne, puis QueryCellStyle.</summary>
        private void Formate(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || TableControl.Columns[e.ColumnIndex].Tag is not GridColumn col) return;
            CellStyleInfo style = new(e.CellStyle.Font ?? Font) { BackColor = e.CellStyle.BackColor, TextColor = e.CellStyle.ForeColor };
            if (col.CellStyle.HasHorizontalAlignment) style.HorizontalAlignment = col.CellStyle.HorizontalAlignment;
            QueryCellStyle?.Invoke(this, new QueryCellStyleEventArgs(new DataRowBase(RowType.DefaultRow, Enregistrement(e.RowIndex)), style));
            e.CellStyle.BackColor = style.BackColor;
            e.CellStyle.ForeColor = style.TextColor;
            e.CellStyle.Font = style.GetFont();
            int h = style.HorizontalAlignment == HorizontalAlignment.Center ? 1 : style.HorizontalAlignment == HorizontalAlignment.Right ? 2 : 0;
            int v = style.VerticalAlignment == VerticalAlignment.Top ? 0 : style.VerticalAlignment == VerticalAlignment.Bottom ? 2 : 1;
            e.CellStyle.Alignment = (DataGridViewContentAlignment)(1 << (v * 4 + h)); // TopLeft = 1 ... BottomRight = 1024
        }

        /// <summary>Une cellule dont le genre a un dessinateur dans CellRenderers est dessinée par lui.</summary>
        private void Peint(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || TableControl.Columns[e.ColumnIndex].Tag is not GridColumn col) return;
            GridCellRendererBase? dessinateur = CellRenderers.Trouve(col.CellType);
            if (dessinateur == null) return;
            bool choisie = (e.State & DataGridViewElementStates.Selected) != 0;
            CellStyleInfo style = new(e.CellStyle.Font ?? Font)
            {
                BackColor = choisie ? e.CellStyle.SelectionBackColor : e.CellStyle.BackColor,
                TextColor = choisie ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor
            };
            int a = (int)e.CellStyle.Alignment;
            HorizontalAlignment horizontal = (a & 0x222) != 0 ? HorizontalAlignment.Center : (a & 0x444) != 0 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            if (col.CellStyle.HasHorizontalAlignment || horizontal != HorizontalAlignment.Left) style.HorizontalAlignment = horizontal;
            style.VerticalAlignment = a < 0x10 ? VerticalAlignment.Top : a >= 0x100 ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            dessinateur.Rendu(e.Graphics, e.CellBounds, Convert.ToString(e.FormattedValue) ?? "", style,
                new DataColumnBase(col), new RowColumnIndex(e.RowIndex + 1, e.ColumnIndex));
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
            e.Handled = true;
        }
    }

    /// <summary>La table d'une grille : le DataGridView qui montre les lignes, avec son axe de défilement.</summary>
    public class TableControl : DataGridView
    {
        private readonly SfDataGrid _grille;

        internal TableControl(SfDataGrid grille)
        {
            _grille = grille;
            AutoGenerateColumns = false;
            ReadOnly = true;
            EditMode = DataGridViewEditMode.EditProgrammatically;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = false;
            StandardTab = true;
            BackgroundColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            ColumnHeadersHeight = 24;
            RowTemplate.Height = 24;
            DoubleBuffered = true;
            ScrollRows = new ScrollAxisBase(this);
            VerticalScroll = new VerticalScrollProperties(this);
        }

        public ScrollAxisBase ScrollRows { get; }

        public VerticalScrollProperties VerticalScroll { get; }

        // Le DataGridView de Mono ne défile pas par FirstDisplayedScrollingRowIndex (un simple champ) :
        // il défile par sa barre verticale (OnVScrollBarScroll, interne, après RefreshScrollBars) et tient
        // sa première ligne affichée dans first_row_index. Sous .NET, ces membres n'existent pas et l'API publique sert.
        private static readonly FieldInfo? _premiereMono = typeof(DataGridView).GetField("first_row_index", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo? _defileMono = typeof(DataGridView).GetMethod("OnVScrollBarScroll", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo? _barresMono = typeof(DataGridView).GetMethod("RefreshScrollBars", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>La première ligne affichée (numéro du DataGridView), -1 sans ligne.</summary>
        internal int PremiereLigne => RowCount == 0 ? -1 : _premiereMono != null ? (int)_premiereMono.GetValue(this)! : FirstDisplayedScrollingRowIndex;

        /// <summary>Fait défiler pour que cette ligne soit la première affichée (ou au plus près).</summary>
        internal void Defile(int premiere)
        {
            if (_defileMono == null)
            {
                FirstDisplayedScrollingRowIndex = premiere;
                return;
            }
            int decalage = 0;
            for (int k = 0; k < premiere; k++)
                if (Rows[k].Visible) decalage += Rows[k].Height;
            _barresMono?.Invoke(this, null);
            ScrollBar barre = VerticalScrollBar;
            decalage = Math.Max(barre.Minimum, Math.Min(decalage, Math.Max(barre.Minimum, barre.Maximum - barre.LargeChange + 1)));
            barre.Value = decalage;
            _defileMono.Invoke(this, new object[] { barre, new ScrollEventArgs(ScrollEventType.ThumbPosition, decalage) });
        }

        /// <summary>Le rectangle d'une ligne (0 = en-tête) dans la table ; vide si elle n'est pas affichée.</summary>
        public Rectangle GetRowRectangle(int rowIndex, bool excludeHiddenColumns)
        {
            if (rowIndex == 0) return new Rectangle(0, 0, ClientSize.Width, ColumnHeadersHeight);
            int i = rowIndex - 1, premiere = PremiereLigne;
            if (i < 0 || i >= RowCount || premiere < 0 || i < premiere || !Rows[i].Visible) return Rectangle.Empty;
            int y = ColumnHeadersVisible ? ColumnHeadersHeight : 0;
            for (int k = premiere; k < i && y < ClientSize.Height; k++)
                if (Rows[k].Visible) y += Rows[k].Height;
            return y >= ClientSize.Height ? Rectangle.Empty : new Rectangle(0, y, ClientSize.Width, Rows[i].Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _grille.Verifie();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            _grille.Verifie();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            _grille.Verifie();
        }
    }

    /// <summary>Le défilement vertical de la table, compté en lignes : Value est la première ligne affichée.</summary>
    public class VerticalScrollProperties
    {
        private readonly TableControl _table;

        internal VerticalScrollProperties(TableControl table) => _table = table;

        public int Value
        {
            get => Math.Max(0, _table.PremiereLigne);
            set { if (_table.RowCount > 0) _table.Defile(Math.Max(0, Math.Min(value, _table.RowCount - 1))); }
        }

        public int Maximum => Math.Max(0, _table.RowCount - 1);
    }

    /// <summary>La cellule courante de la grille (ligne 0 = en-tête).</summary>
    public class CurrentCellManager
    {
        private readonly TableControl _table;

        internal CurrentCellManager(TableControl table) => _table = table;

        public bool IsEditing => _table.IsCurrentCellInEditMode;
        public int RowIndex => _table.CurrentCell == null ? -1 : _table.CurrentCell.RowIndex + 1;
        public int ColumnIndex => _table.CurrentCell?.ColumnIndex ?? -1;
    }

    /// <summary>Passage d'un numéro d'enregistrement à un numéro de ligne de la table (l'en-tête est la ligne 0).</summary>
    public static class DataGridIndexResolver
    {
        public static int ResolveToRowIndex(this TableControl tableControl, int recordIndex) => recordIndex + 1;
    }
}
