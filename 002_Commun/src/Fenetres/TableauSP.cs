/*
 * Base window for list screens: a single-selection SfDataGrid filled from a SQL query, with the
 * same actions offered in a context menu and as buttons to the right of the grid. Derived classes
 * supply Nouveau, Modifier and Supprimer, may override Requete and Complete to change the query or
 * add computed columns, and call OuvreFiche or SupprimeLigne. Both of these set Modifie and reload
 * the grid through Affiche. Affiche keeps the selection across reloads by remembering the id from
 * the _colId column. User actions run through Protege, so an exception is shown through
 * JournalErreurs instead of escaping the event.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre de liste : une grille SfDataGrid, un menu contextuel
    /// et une colonne de boutons d'action à droite de la grille.</summary>
    public abstract class TableauSP : FenetreTitre
    {
        protected readonly SfDataGrid TABLE;
        /// <summary>
        /// Items added later by derived classes through Action come after "Rafraîchir", which the
        /// constructor appends after the three standard actions.
        /// </summary>
        protected readonly ContextMenuStrip Menu;   // items ajoutables par les fiches
        private readonly string _sql;               // requête d'affichage
        private readonly string _colId;             // colonne identifiant
        /// <summary>
        /// Vertical offset of the next action button from the grid top. Each button adds 34: 30 px
        /// of button plus a 4 px gap.
        /// </summary>
        private int _yBouton;
        private readonly ToolTip _bulle = new ToolTip();

        protected abstract void Nouveau();
        protected abstract void Modifier();
        protected abstract void Supprimer();

        /// <summary>true si une saisie a abouti (le poste rafraîchit ses listes).</summary>
        public bool Modifie { get; protected set; }

        /// <param name="colonnes">(mapping, libellé, largeur) par colonne ; largeur 0 = remplissage.</param>
        protected TableauSP(string titre, int largeurTable, int hauteurTable,
            string sql, string colId, params (string Mapping, string Libelle, int Largeur)[] colonnes)
            : base(titre, largeurTable + 80, hauteurTable + 64, false)
        {
            // The window is sized from the grid, 80 px wider and 64 px taller, leaving room to the
            // right for the action buttons.
            Menu = new ContextMenuStrip { Font = Theme.Police };
            _sql = sql;
            _colId = colId;
            BoutonsTitre(true, true);
            StartPosition = FormStartPosition.CenterParent;

            TABLE = new SfDataGrid
            {
                Name = "TABLE_SP",
                Location = new Point(14, 44),
                Size = new Size(largeurTable, hauteurTable),
                AutoGenerateColumns = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Columns are added between BeginInit and EndInit. A width of 0 switches the column to
            // Fill so it takes the remaining width.
            TABLE.BeginInit();
            foreach (var c in colonnes)
            {
                var col = new GridTextColumn { MappingName = c.Mapping, HeaderText = c.Libelle };
                if (c.Largeur > 0) col.Width = c.Largeur;
                else col.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
                TABLE.Columns.Add(col);
            }
            TABLE.EndInit();
            // Single selection matches IdSelectionne, which reads only SelectedItem.
            Theme.StyleTable(TABLE, multiSelection: false);   // modification ligne par ligne
            CadrageCampinGest.Applique(TABLE);
            TABLE.ContextMenuStrip = Menu;                    // attaché après la construction des colonnes
            // Only data rows open Modifier; double-clicks on other row types are ignored.
            TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier); };
            Controls.Add(TABLE);

            // Each Action call places its button 34 px below the previous one, so Nouveau,
            // Modifier and Supprimer stack from top to bottom and later actions go underneath.
            Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", "Nouveau", Nouveau);
            Action("Modifier", "IA_Modifier_Bleu_16.png", "M", "Modifier la ligne sélectionnée", Modifier);
            Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", "Supprimer la ligne sélectionnée", Supprimer);
            Menu.Items.Add(new ToolStripSeparator());
            Menu.Items.Add("Rafraîchir", null, (s, e) => Protege(() =>
            {
                // The finally restores the cursor even when Affiche throws, and Protege then
                // reports the error.
                Cursor = Cursors.WaitCursor;
                try { Affiche(); } finally { Cursor = Cursors.Default; }
            }));
            // The grid is first filled on Load rather than in the constructor, so the virtual
            // Requete and Complete run after the derived constructor has finished.
            Load += (s, e) => Protege(Affiche);
        }

        /// <summary>
        /// The same delegate, wrapped in Protege, serves both the menu item and the button. When
        /// the image cannot be loaded, the button shows the short text instead.
        /// </summary>
        protected void Action(string libelle, string image, string texte, string aide, Action a)
        {
            Menu.Items.Add(libelle, ImagesCampinGest.Charge(image, 0), (s, e) => Protege(a));
            var b = new BoutonCampinGest
            {
                Location = new Point(TABLE.Right + 8, TABLE.Top + _yBouton),
                Size = new Size(30, 30),
                Image = ImagesCampinGest.Charge(image, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            if (b.Image == null) b.Text = texte;
            _bulle.SetToolTip(b, aide);
            b.Click += (s, e) => Protege(a);
            Controls.Add(b);
            _yBouton += 34;
        }

        /// <summary>Requête d'affichage.</summary>
        protected virtual string Requete() => _sql;

        /// <summary>Colonnes calculées ajoutées au résultat.</summary>
        protected virtual void Complete(DataTable t) { }

        /// <summary>
        /// The selected id is read before the new table replaces the data source. An id of 0 means
        /// nothing was selected, so nothing is reselected. If the row has disappeared, for example
        /// after a deletion, no selection is restored.
        /// </summary>
        protected void Affiche()
        {
            long focus = IdSelectionne;
            DataTable t = Bdd.Requete(Requete());
            Complete(t);
            TABLE.DataSource = t;
            if (focus == 0) return;
            foreach (DataRow r in ((DataTable)TABLE.DataSource).Rows)
                if (Convert.ToInt64(r[_colId]) == focus)
                {
                    TABLE.SelectedItem = ((DataTable)TABLE.DataSource).DefaultView
                        .Cast<DataRowView>().FirstOrDefault(v => v.Row == r);
                    return;
                }
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the selected item is not a DataRowView.
        /// </summary>
        protected long IdSelectionne =>
            TABLE.SelectedItem is DataRowView v ? Convert.ToInt64(v[_colId]) : 0;

        protected DataRowView LigneSelectionnee => TABLE.SelectedItem as DataRowView;

        /// <summary>
        /// The form is disposed in every case. Only an OK result sets Modifie and reloads the list.
        /// </summary>
        protected bool OuvreFiche(Form f)
        {
            using (f) { if (f.ShowDialog(this) != DialogResult.OK) return false; }
            Modifie = true;
            Affiche();
            return true;
        }

        /// <summary>Suppression de la ligne sélectionnée après confirmation.</summary>
        protected void SupprimeLigne(string table, string messageUtilise = null)
        {
            // Nothing happens when no row is selected or the user answers no.
            long id = IdSelectionne;
            if (id == 0) return;
            if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
            try { Bdd.Execute("DELETE FROM " + table + " WHERE " + _colId + " = @I", ("@I", id)); }
            catch (Exception ex) { Outils.Erreur(messageUtilise ?? ex.Message); return; }
            Modifie = true;
            Affiche();
        }

        protected void Protege(Action a)
        {
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        /// <summary>
        /// The integer packs red in the lowest byte, green in the next and blue in the third; any
        /// higher byte is ignored. For example, 0x0000FF gives red (255, 0, 0) and 0xFF0000 gives
        /// blue.
        /// </summary>
        internal static Color Couleur(int c) =>
            Color.FromArgb(c & 255, (c >> 8) & 255, (c >> 16) & 255);
    }

    /// <summary>Refuse un nom contenant un point-virgule.
    /// Pose le focus sur le champ refusé pour que la saisie corrige là où elle bloque.</summary>
    internal static class NomSansPointVirgule
    {
        /// <summary>
        /// Returns true after showing the message when the value contains ';', and false otherwise,
        /// so the caller stops validating on true. The quoi argument completes the phrase after
        /// "d'".
        /// </summary>
        public static bool Refuse(ZalriTix.Commun.ChampSaisie c, string quoi)
        {
            if (!c.Valeur.Contains(';')) return false;
            Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'" + quoi + ".");
            c.Saisie.Focus();
            return true;
        }
    }
}
