/*
 * Edits one line of a project planning (a step, a key date or a group of steps) and saves it. The
 * form also shows the step's computed end while the user types. Creation fills a new form and Lit
 * fills an existing one, each with _remplit set so the change handlers stay quiet; Disposition,
 * RecalculeFin and AppliqueDroits then shape and check the form. Every recalculation goes through
 * PlanningSaisi, which rebuilds the loaded Planning with this line's entered values and with the
 * waited-for steps held in _attend. Valide writes the ETAPE row, its collaborators and its
 * incoming links in one transaction, replacing the stored links with _attend.
 */
using CalculProjet;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Fiche d'une ligne du planning d'un projet : étape, date clé ou groupe d'étapes. La fin de l'étape est
    /// calculée pendant la saisie ; les étapes attendues se saisissent dans une liste.
    /// </summary>
    public class Fiche_Etape : FicheSimple
    {
        /// <summary>Identifiant de l'étape en cours de saisie (0 en création).</summary>
        public long IdEtape => Id;
        /// <summary>
        /// Stands for this step in the simulated planning while it has no database id; every lookup
        /// uses Id != 0 ? Id : IdProvisoire so that building and reading the simulation agree.
        /// </summary>
        private const long IdProvisoire = -1;
        private readonly long _idProjet;
        /// <summary>
        /// Only read by Creation; an existing line takes its type from the ETAPE row in Lit.
        /// </summary>
        private readonly TypeEtape _typeCreation;
        /// <summary>
        /// Group and start proposed for a new line; a null start becomes the next working moment
        /// from today.
        /// </summary>
        private readonly long? _groupeDefaut;
        private readonly DateTime? _debutDefaut;
        /// <summary>
        /// Current line type; Disposition overwrites it from the DateCle box unless it is Groupe,
        /// so the form can switch between step and key date but never turns a group into something
        /// else.
        /// </summary>
        private TypeEtape _type;

        // Champs
        private readonly ChampSaisie Nom, Commentaire;
        private readonly ChampCombo Groupe;
        private readonly CheckBox DateCle;
        private readonly CheckBox Verrouillee;
        private readonly Label LibDebut, LibDuree, LibFin, Fin, LibPourcent, AideDateCle, AideDebut;
        private readonly DateTimePicker Debut;
        private readonly NumericUpDown Duree, Pourcent;
        private readonly ComboBox Unite;
        private readonly CheckedListBox Intervenants;
        private readonly Label LibIntervenants, LibApres;
        private readonly SfDataGrid Apres;
        /// <summary>
        /// Filled by Bouton; these buttons are hidden for a group and disabled without the modify
        /// right.
        /// </summary>
        private readonly List<BoutonCampinGest> BoutonsApres = new List<BoutonCampinGest>();
        private readonly PanneauDocuments _documents = new PanneauDocuments(true);

        /// <summary>Les étapes attendues, avec leur décalage en minutes.</summary>
        private readonly List<(long Avant, int DecalageMinutes)> _attend = new List<(long, int)>();

        /// <summary>
        /// Context loaded by ChargeContexte; _calendrier stays null until then, which RecalculeFin
        /// checks before simulating.
        /// </summary>
        private Planning _planning;
        private Calendrier _calendrier;
        private List<Intervenant> _horairesPropres;
        /// <summary>
        /// Project lines (names, types, groups, order) and collaborators; the row order of
        /// _intervenants must match the CheckedListBox items.
        /// </summary>
        private DataTable _lignesProjet, _intervenants;
        /// <summary>
        /// Kept apart from Unite.SelectedIndex so ChangeUnite can still read the old unit when
        /// converting the current value.
        /// </summary>
        private int _uniteAffichee;   // 0 = jours, 1 = heures
        /// <summary>
        /// True while code fills controls; the handlers skip their recalculation then, and every
        /// place that sets it resets it in a finally block.
        /// </summary>
        private bool _remplit;
        /// <summary>
        /// _peutModifier unlocks every field, _peutAvance only the percentage done.
        /// </summary>
        private bool _peutModifier, _peutAvance;

        #region Construction

        /// <summary>
        /// An idEtape of 0 opens the form in "Création" mode with a creation title; any other id
        /// opens it in "Modif" mode.
        /// </summary>
        public Fiche_Etape(long idProjet, long idEtape, TypeEtape typeCreation = TypeEtape.Etape, long? groupe = null, DateTime? debut = null)
            : base((idEtape == 0 ? (typeCreation == TypeEtape.Groupe ? "Nouveau groupe d'étapes" : "Nouvelle étape") : "Étape"), 900, 640, idEtape == 0 ? "Création" : "Modif", idEtape, 804, 44)
        {
            // Adds a grey label at the given position; used for captions and for the two help
            // labels.
            Label Ligne(string texte, int x, int yLigne) => Ajoute(new Label { Text = texte, Location = new Point(x, yLigne), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });

            _idProjet = idProjet;
            _typeCreation = typeCreation;
            _groupeDefaut = groupe;
            _debutDefaut = debut;

            // Identité
            Nom = Saisie("Nom", 16, 46, 420, 28, 100, 150);
            Nom.LibelleImportant = true;
            Groupe = Ajoute(new ChampCombo { Libelle = "Groupe", LargeurLibelle = 100, Location = new Point(16, 80), Size = new Size(420, 26) });
            DateCle = Ajoute(new CheckBox { Text = "Date clé (sans durée)", Location = new Point(116, 116), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });
            AideDateCle = Ligne("", 116, 138);

            // Planification
            LibDebut = Ligne("Début", 16, 170);
            Debut = Ajoute(new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm", Location = new Point(116, 166), Width = 150, Font = Theme.Police });
            AideDebut = Ligne("", 274, 170); AideDebut.ForeColor = Theme.Bordeaux; AideDebut.AutoSize = false; AideDebut.Size = new Size(180, 20);

            LibDuree = Ligne("Durée", 16, 204);
            Duree = Ajoute(new NumericUpDown { Location = new Point(116, 200), Width = 80, DecimalPlaces = 2, Minimum = 0, Maximum = 99999, Increment = 0.5m, Font = Theme.Police, TextAlign = HorizontalAlignment.Right });
            Unite = Ajoute(new ComboTelralor { Location = new Point(204, 200), Width = 90 });
            Unite.Items.AddRange(new object[] { "jours", "heures" });

            LibFin = Ligne("Fin", 16, 238);
            Fin = Ajoute(new Label { Location = new Point(116, 238), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte });
            LibPourcent = Ligne("% fait", 16, 272);
            Pourcent = Ajoute(new NumericUpDown { Location = new Point(116, 268), Width = 80, Minimum = 0, Maximum = 100, Increment = 10, Font = Theme.Police, TextAlign = HorizontalAlignment.Right });
            Verrouillee = Ajoute(new CheckBox { Text = "Verrouillée (ne bouge jamais quand une autre étape est déplacée)", Location = new Point(16, 304), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });

            // Colonne droite
            LibIntervenants = Ligne("Collaborateurs", 460, 48);
            Intervenants = Ajoute(new CheckedListBox { Location = new Point(460, 70), Size = new Size(320, 130), CheckOnClick = true, Font = Theme.Police, BorderStyle = BorderStyle.FixedSingle });
            LibApres = Ligne("Étapes attendues", 460, 210);
            // Two visible columns; the IDAVANT column of the bound table is not shown but is read
            // back by TablesSP.Id.
            Apres = TablesSP.Table(this, 460, 232, 320, 100, AnchorStyles.Top | AnchorStyles.Left,
                ("NOM", "Étape attendue", 0, null), ("DECALAGETXT", "Décalage", 80, null));
            // Bouton moves y down by 32 for each button, so the three buttons sit at 232, 264 and
            // 296 beside the grid.
            int y = 232;
            Bouton("Ajouter...", AjouteAttente, ref y);
            Bouton("Modifier...", ModifieAttente, ref y);
            Bouton("Retirer", RetireAttente, ref y);
            // Only data rows open the edit popup, so a double-click on a header does nothing.
            Apres.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == Syncfusion.WinForms.DataGrid.Enums.RowType.DefaultRow) { Protege(ModifieAttente); } };

            // Onglets
            OngletTelralor onglets = Ajoute(new OngletTelralor { Location = new Point(16, 346), Size = new Size(868, 280) });
            TabPage tGeneral = new TabPage("Commentaire") { BackColor = Color.White };
            TabPage tDocs = new TabPage("Documents") { BackColor = Color.White };
            onglets.TabPages.AddRange(new[] { tGeneral, tDocs });

            tGeneral.Padding = new Padding(36);
            Commentaire = new ChampSaisie { Multiligne = true, LargeurLibelle = 0, Dock = DockStyle.Fill, MaxLength = 2000 };
            tGeneral.Controls.Add(Commentaire);
            MenuAlinea(Commentaire);
            tDocs.Controls.Add(_documents);

            // Checking "Date clé" changes the type, so the layout is rebuilt before the end is
            // recalculated.
            DateCle.CheckedChanged += (s, e) => { if (!_remplit) { Disposition(); RecalculeFin(); } };
            // A new start moves the end and also changes the real gaps to the waited-for steps.
            Debut.ValueChanged += (s, e) => { if (!_remplit) { RecalculeFin(); DecalagesReels(); } };
            Duree.ValueChanged += (s, e) => { if (!_remplit) { RecalculeFin(); } };
            // ChangeUnite converts the current duration into the new unit instead of keeping the
            // number typed.
            Unite.SelectedIndexChanged += (s, e) => { if (!_remplit) { ChangeUnite(); } };
            // On recalcule une fois la case réellement cochée ou décochée
            Intervenants.ItemCheck += (s, e) => { if (!_remplit) { BeginInvoke(new Action(() => Protege(RecalculeFin))); } };

            // Field focused when the form opens.
            ChampInitial = Nom;
        }

        #endregion

        #region Données

        /// <summary>
        /// Shared by Creation and Lit; the calendar is loaded first because ChargePlanning needs
        /// it.
        /// </summary>
        private void ChargeContexte()
        {
            _calendrier = DonneesProjet.CalendrierEntreprise();
            _horairesPropres = DonneesProjet.IntervenantsHorairesPropres();
            _planning = DonneesProjet.ChargePlanning(_idProjet, _calendrier);
            // Ordered by ORDRE then IDETAPE; used for names, for the group list and for the steps
            // that can be waited for.
            _lignesProjet = Bdd.Requete("SELECT IDETAPE, NOM, TYPEETAPE, IDGROUPE, ORDRE FROM ETAPE WHERE IDPROJET = @P ORDER BY ORDRE, IDETAPE", ("@P", _idProjet));
            _intervenants = DonneesProjet.Collaborateurs();
        }

        /// <summary>
        /// Returns "" when the id is not among the project lines.
        /// </summary>
        private string NomLigne(long id) => _lignesProjet.Rows.Cast<DataRow>()
            .Where(r => Convert.ToInt64(r["IDETAPE"]) == id).Select(r => Txt(r["NOM"]).Trim()).FirstOrDefault() ?? "";

        /// <summary>Les groupes que l'on peut choisir : ni l'étape elle-même, ni ses descendants (ce serait une boucle).</summary>
        private void RemplitGroupes(long? choisi)
        {
            // An existing group may not be placed inside itself or inside one of its descendants.
            // The loop builds that set by repeating passes until a pass adds nothing; HashSet.Add
            // returns false for ids already present, which ends the loop. Example: group 10 holds
            // group 11, which holds 12; the passes add 11, then 12, then add nothing.
            var exclus = new HashSet<long>();
            // A new line or a step has no children, so only the line itself could be excluded, and
            // it is not a group yet.
            if (Id != 0 && _type == TypeEtape.Groupe)
            {
                exclus.Add(Id);
                bool ajoute;
                do
                {
                    ajoute = false;
                    foreach (DataRow r in _lignesProjet.Rows)
                    {
                        if (!(r["IDGROUPE"] is DBNull) && exclus.Contains(Convert.ToInt64(r["IDGROUPE"])) && exclus.Add(Convert.ToInt64(r["IDETAPE"])))
                        {
                            ajoute = true;
                        }
                    }
                } while (ajoute);
            }

            var groupes = new DataTable();
            groupes.Columns.Add("IDETAPE", typeof(long));
            groupes.Columns.Add("NOM", typeof(string));
            foreach (DataRow r in _lignesProjet.Rows)
            {
                if (Convert.ToInt32(r["TYPEETAPE"]) == (int)TypeEtape.Groupe && !exclus.Contains(Convert.ToInt64(r["IDETAPE"])))
                {
                    groupes.Rows.Add(Convert.ToInt64(r["IDETAPE"]), Txt(r["NOM"]).Trim());
                }
            }
            // "(aucun)" takes value 0, which the rest of the code reads as no group.
            Groupe.Remplit(groupes, "NOM", "IDETAPE", "(aucun)");
            Groupe.Valeur = choisi ?? 0;
        }

        /// <summary>
        /// Items are added in _intervenants row order; IntervenantsCoches relies on that to map an
        /// index back to a PECLEUNIK.
        /// </summary>
        private void RemplitIntervenants(HashSet<long> coches)
        {
            Intervenants.Items.Clear();
            foreach (DataRow r in _intervenants.Rows)
            {
                string initiales = Txt(r["INITIALES"]).Trim();
                // Text is "GROUPE : NOMPRENOM (INITIALES)", and the group prefix or the initials
                // are dropped when empty.
                Intervenants.Items.Add((Txt(r["GROUPE"]).Trim() != "" ? Txt(r["GROUPE"]).Trim() + " : " : "") + Txt(r["NOMPRENOM"]).Trim() + (initiales != "" ? " (" + initiales + ")" : ""),
                    coches.Contains(Convert.ToInt64(r["PECLEUNIK"])));
            }
        }

        /// <summary>
        /// Maps each checked index to the PECLEUNIK of the row at the same position.
        /// </summary>
        private long[] IntervenantsCoches() => Enumerable.Range(0, Intervenants.Items.Count).Where(Intervenants.GetItemChecked)
            .Select(i => Convert.ToInt64(_intervenants.Rows[i]["PECLEUNIK"])).ToArray();

        #endregion

        #region Cycle de vie

        protected override void Creation()
        {
            _remplit = true;
            try
            {
                ChargeContexte();
                _type = _typeCreation;
                RemplitGroupes(_groupeDefaut);
                RemplitIntervenants(new HashSet<long>());
                DateCle.Checked = _type == TypeEtape.DateCle;
                // Without a proposed start, the first working moment of the company calendar from
                // today.
                Debut.Value = _debutDefaut ?? _calendrier.ProchainTravail(DateTime.Today);
                _uniteAffichee = 0;
                Unite.SelectedIndex = 0;
                Duree.Value = 1;
                // Whoever creates a line may fill every field.
                _peutModifier = _peutAvance = true;
                AfficheAttentes();
                // Documents need a stored id, so they are blocked until the first save.
                _documents.Bloque("Les documents s'ajoutent une fois l'étape enregistrée.");
            }
            finally { _remplit = false; }
            // Run after _remplit is reset: Disposition first sets _type from DateCle, which
            // RecalculeFin checks.
            Disposition();
            RecalculeFin();
        }

        /// <summary>
        /// Returns false when no ETAPE row has this id.
        /// </summary>
        protected override bool Lit()
        {
            ChargeContexte();
            DataRow d = Bdd.LitRecherchePremier("ETAPE", "IDETAPE", Id);
            if (d == null)
            {
                return false;
            }
            _remplit = true;
            try
            {
                _type = (TypeEtape)(int)Dec(d["TYPEETAPE"]);
                Nom.Valeur = Txt(d["NOM"]);
                RemplitGroupes(d["IDGROUPE"] is DBNull ? (long?)null : Convert.ToInt64(d["IDGROUPE"]));
                HashSet<long> coches = Bdd.Requete("SELECT PECLEUNIK FROM ETAPE_PERSONNE WHERE IDETAPE = @E", ("@E", Id))
                    .Rows.Cast<DataRow>().Select(x => Convert.ToInt64(x["PECLEUNIK"])).ToHashSet();
                RemplitIntervenants(coches);
                DateCle.Checked = _type == TypeEtape.DateCle;
                // A row without a start shows the next working moment from today.
                Debut.Value = d["DEBUT"] is DBNull ? _calendrier.ProchainTravail(DateTime.Today) : Convert.ToDateTime(d["DEBUT"]);
                // Any stored unit other than 1 is shown in days.
                _uniteAffichee = (int)Dec(d["UNITEDUREE"]) == 1 ? 1 : 0;
                Unite.SelectedIndex = _uniteAffichee;
                // DUREE is in minutes; with a 480-minute day, 960 shows as 2.00 days, capped at
                // the control's maximum of 99999.
                Duree.Value = Math.Min(Duree.Maximum, VersSaisie((int)Dec(d["DUREE"]), _uniteAffichee));
                // Stored values outside 0–100 are clamped to what the control accepts.
                Pourcent.Value = Math.Clamp(Dec(d["POURCENT"]), 0, 100);
                Verrouillee.Checked = Dec(d["VERROUILLEE"]) == 1;
                // Replacing "\r\n" first keeps Windows breaks from being doubled; lone "\n" then
                // also becomes the system line break.
                Commentaire.Valeur = Txt(d["COMMENTAIRE"]).Replace("\r\n", "\n").Replace("\n", System.Environment.NewLine);

                _attend.Clear();
                // Incoming links of this step as loaded in the planning, copied so they can be
                // edited before saving.
                _attend.AddRange(_planning.Enchainements.Where(l => l.Apres == Id).Select(l => (l.Avant, l.DecalageMinutes)));
                AfficheAttentes();

                Text = (_type == TypeEtape.Groupe ? "Groupe : " : _type == TypeEtape.DateCle ? "Date clé : " : "Étape : ") + Nom.Valeur.Trim();
                _documents.Affiche(_idProjet, Id);
                // Modifying needs CM_PROJET; the percentage also opens to M_AVANCEAUTRE or to a
                // collaborator attached to the step.
                _peutModifier = Droits.VerifGroupware("CM_PROJET");
                _peutAvance = _peutModifier || Droits.VerifGroupware("M_AVANCEAUTRE") || DonneesProjet.EtapeDuCollaborateur(Id, Globales.gnUtilisateur);
            }
            finally { _remplit = false; }
            return true;
        }

        /// <summary>
        /// Runs the layout and the end calculation again, then the rights, which may grey fields
        /// that Disposition showed.
        /// </summary>
        protected override void ApresInitialisation()
        {
            Disposition();
            RecalculeFin();
            AppliqueDroits();
        }

        /// <summary>
        /// Sur les zones multilignes, clic droit : on peut ajouter un alinéa daté et signé à la fin du texte,
        /// ou faire un couper/copier/coller. L'alinéa n'est pas ajouté s'il ferait dépasser MaxLength du champ.
        /// </summary>
        private static void MenuAlinea(ChampSaisie champ)
        {
            // Menu items act on the inner TextBox, while the text is read and written through the
            // field's Valeur.
            TextBox tb = champ.Saisie;
            ContextMenuStrip menu = new ContextMenuStrip { Font = Theme.Police };
            menu.Items.Add(new ToolStripMenuItem("Nouvel alinéa", null, (s, e) =>
            {
                // Line prefix: bullet, the user's name stored in gsGPWPersonne, today's date and
                // the current time, then " : ".
                string ligne = "• " + Globales.gsGPWPersonne + " " + DateTime.Today.ToString("dd/MM/yyyy") + " - " + DateTime.Now.ToString("HH:mm") + " : ";
                string actuel = champ.Valeur ?? "";
                // The line-break length is counted even when the text is empty, so the test is
                // slightly stricter than the text actually added.
                if (tb.MaxLength > 0 && actuel.Length + ligne.Length + System.Environment.NewLine.Length > tb.MaxLength)
                {
                    // On laisse le texte tranquille plutôt que d'ajouter une ligne qui coupe net
                    return;
                }
                // After the new line, the caret goes to the end and the box scrolls there so the
                // user can type straight away.
                champ.Valeur = actuel == "" ? ligne : actuel + System.Environment.NewLine + ligne;
                tb.Focus();
                tb.SelectionStart = tb.TextLength;
                tb.ScrollToCaret();
            }) { Font = new Font(Theme.Police, FontStyle.Bold) });
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem couper = new ToolStripMenuItem("Couper", null, (s, e) => tb.Cut());
            ToolStripMenuItem copier = new ToolStripMenuItem("Copier", null, (s, e) => tb.Copy());
            ToolStripMenuItem coller = new ToolStripMenuItem("Coller", null, (s, e) => tb.Paste());
            menu.Items.AddRange(new ToolStripItem[] { couper, copier, coller, new ToolStripMenuItem("Tout sélectionner", null, (s, e) => tb.SelectAll()) });
            // Cut and copy need a selection, paste needs text in the clipboard; checked each time
            // the menu opens.
            menu.Opening += (s, e) => { couper.Enabled = copier.Enabled = tb.SelectionLength > 0; coller.Enabled = Clipboard.ContainsText(); };
            tb.ContextMenuStrip = menu;
        }

        /// <summary>N'affiche que les champs utiles au type de ligne : étape, date clé ou groupe.</summary>
        private void Disposition()
        {
            bool groupe = _type == TypeEtape.Groupe;
            if (!groupe)
            {
                // A non-group line becomes a key date or a step depending only on the box.
                _type = DateCle.Checked ? TypeEtape.DateCle : TypeEtape.Etape;
            }
            bool etape = _type == TypeEtape.Etape;

            // Un groupe n'a ni chronologie ni avancement propres.
            DateCle.Visible = AideDateCle.Visible = !groupe;
            LibDebut.Visible = Debut.Visible = AideDebut.Visible = !groupe;
            // Duration, end and percentage only concern a step; a key date keeps its start but has
            // no length.
            LibDuree.Visible = Duree.Visible = Unite.Visible = etape;
            LibFin.Visible = Fin.Visible = etape;
            LibPourcent.Visible = Pourcent.Visible = etape;
            Verrouillee.Visible = !groupe;
            LibIntervenants.Visible = Intervenants.Visible = !groupe;
            LibApres.Visible = Apres.Visible = !groupe;
            foreach (BoutonCampinGest b in BoutonsApres)
            {
                b.Visible = !groupe;
            }
        }

        /// <summary>
        /// Grise ce que le collaborateur ne peut pas modifier. Une étape verrouillée garde en plus son début,
        /// sa durée et son type figés tant qu'elle n'est pas déverrouillée.
        /// </summary>
        private void AppliqueDroits()
        {
            // Fields that need the modify right; the percentage follows _peutAvance instead.
            foreach (Control c in new Control[] { Nom, Groupe, DateCle, Debut, Duree, Unite, Intervenants, Commentaire })
            {
                c.Enabled = _peutModifier;
            }
            foreach (BoutonCampinGest b in BoutonsApres)
            {
                b.Enabled = _peutModifier;
            }
            Pourcent.Enabled = _peutAvance;
            // Locking also needs V_ETAPE.
            Verrouillee.Enabled = _peutModifier && Droits.VerifGroupware("V_ETAPE");
            // Applied only to an existing locked line; the tooltip explains how to unlock it.
            if (_peutModifier && Verrouillee.Checked && ModeOuverture != "Création")
            {
                Debut.Enabled = Duree.Enabled = Unite.Enabled = DateCle.Enabled = false;
                Bulle.SetToolTip(Debut, "Étape verrouillée : décochez « Verrouillée » et validez pour pouvoir la déplacer.");
            }
        }

        #endregion

        #region Durée

        /// <summary>
        /// 480 minutes while no calendar is loaded, and never below 1 so the divisions in
        /// VersSaisie and in the offset texts cannot divide by zero.
        /// </summary>
        private int MinutesJour => Math.Max(1, _calendrier?.MinutesJour ?? 480);

        /// <summary>
        /// Minutes to the shown unit, rounded to 2 decimals: 90 minutes in hours gives 1.50; 240
        /// minutes in days with a 480-minute day gives 0.50.
        /// </summary>
        private decimal VersSaisie(int minutes, int unite) => unite == 1 ? Math.Round(minutes / 60m, 2) : Math.Round(minutes / (decimal)MinutesJour, 2);
        /// <summary>
        /// Entered duration in minutes, 0 for a key date or a group: 1.5 days × 480 = 720; 2.5
        /// hours × 60 = 150; midpoints round away from zero.
        /// </summary>
        private int MinutesSaisies() => _type == TypeEtape.Etape ? (_uniteAffichee == 1 ? (int)Math.Round(Duree.Value * 60, MidpointRounding.AwayFromZero) : (int)Math.Round(Duree.Value * MinutesJour, MidpointRounding.AwayFromZero)) : 0;

        private void ChangeUnite()
        {
            // Read before _uniteAffichee changes, so the value is still understood in the old
            // unit.
            int minutes = MinutesSaisies();
            _uniteAffichee = Unite.SelectedIndex == 1 ? 1 : 0;
            // Hours step by 1, days by half a day.
            Duree.Increment = _uniteAffichee == 1 ? 1 : 0.5m;
            _remplit = true;
            // Guarded so Duree.ValueChanged does not recalculate halfway; RecalculeFin runs once
            // afterwards.
            try { Duree.Value = Math.Min(Duree.Maximum, VersSaisie(minutes, _uniteAffichee)); }
            finally { _remplit = false; }
            RecalculeFin();
        }

        #endregion

        #region Simulation du calcul

        /// <summary>L'étape telle qu'elle est saisie, pour simuler le planning sans l'enregistrer.</summary>
        private Etape EtapeSaisie() => new Etape
        {
            Id = Id != 0 ? Id : IdProvisoire,
            Type = _type,
            Debut = Debut.Value,
            DureeMinutes = MinutesSaisies(),
            Verrouillee = Verrouillee.Checked,
            Groupe = Groupe.ValeurId == 0 ? (long?)null : Groupe.ValeurId,
            Intervenants = IntervenantsCoches()
        };

        /// <summary>
        /// Takes this step out of the loaded steps and puts the entered one in, drops the stored
        /// links that lead into it and adds one link per _attend entry. Links that leave this step
        /// toward others are kept.
        /// </summary>
        private Planning PlanningSaisi()
        {
            Etape e = EtapeSaisie();
            IEnumerable<Etape> etapes = _planning.Etapes.Where(x => x.Id != e.Id).Append(e);
            IEnumerable<Enchainement> liens = _planning.Enchainements.Where(l => l.Apres != e.Id)
                .Concat(_attend.Select(a => new Enchainement(a.Avant, e.Id, a.DecalageMinutes)));
            return new Planning(_calendrier, etapes, liens, _horairesPropres, _idProjet);
        }

        /// <summary>Affiche la fin calculée et le démarrage réel : seulement pour une étape, ni groupe ni date clé.</summary>
        private void RecalculeFin()
        {
            // Nothing to show before the context is loaded, or for a group or key date.
            if (_calendrier == null || _type != TypeEtape.Etape)
            {
                return;
            }
            try
            {
                Planning plan = PlanningSaisi();
                long moi = Id != 0 ? Id : IdProvisoire;
                Fin.Text = plan.Fin(moi).ToString("dddd dd/MM/yyyy à HH:mm", Fr);
                Etape etape = plan[moi];
                // First working moment at or after the chosen start, on the calendar the planning
                // uses for this step.
                DateTime cale = plan.CalendrierDe(etape).ProchainTravail(etape.Debut);
                // The help stays empty when the start is already a working moment.
                AideDebut.Text = cale == etape.Debut ? "" : "Démarre " + cale.ToString("ddd dd/MM HH:mm", Fr);
                Bulle.SetToolTip(AideDebut, cale == etape.Debut ? "" : "Le début choisi n'est pas une heure travaillée : l'étape démarre au premier moment travaillé qui suit.");
                // Burgundy means the step uses a collaborator's own hours rather than the company
                // calendar.
                Fin.ForeColor = plan.CalendrierDe(etape) != _calendrier ? Theme.Bordeaux : Theme.Texte;
                Bulle.SetToolTip(Fin, plan.CalendrierDe(etape) != _calendrier ? "Calculée sur les horaires propres du collaborateur" : "Calculée sur les horaires de l'entreprise");
            }
            catch (InvalidOperationException ex)
            {
                Fin.Text = ex.Message;
            }
        }

        #endregion

        #region Les étapes attendues

        /// <summary>Affiche les étapes attendues et leur décalage.</summary>
        private void AfficheAttentes()
        {
            // IDAVANT is the key ModifieAttente and RetireAttente read from the selected row.
            var t = new DataTable();
            t.Columns.Add("IDAVANT", typeof(long));
            t.Columns.Add("NOM", typeof(string));
            t.Columns.Add("DECALAGETXT", typeof(string));
            foreach ((long av, int dec) in _attend)
            {
                // A zero offset shows an empty cell.
                t.Rows.Add(av, NomLigne(av), dec == 0 ? "" : DonneesProjet.TexteDecalage(dec, MinutesJour));
            }
            Apres.DataSource = t;
        }

        /// <summary>Déplace le début de l'étape sur la fin des étapes attendues. Une étape verrouillée ne bouge jamais.</summary>
        private void PlaceDebutSurAttentes()
        {
            // An existing locked step keeps its start; in creation the box does not stop the move.
            if (_attend.Count == 0 || (Verrouillee.Checked && ModeOuverture != "Création"))
            {
                return;
            }
            // A null earliest start leaves the start as it is.
            DateTime? plusTot = PlanningSaisi().DebutAuPlusTot(Id != 0 ? Id : IdProvisoire);
            if (plusTot == null)
            {
                return;
            }
            // Guarded so Debut.ValueChanged does not run DecalagesReels, which would rewrite the
            // offsets just entered from this new start.
            _remplit = true;
            try { Debut.Value = plusTot.Value; }
            finally { _remplit = false; }
            RecalculeFin();
            // A "Démarre" hint from RecalculeFin has priority over this text.
            if (AideDebut.Text == "")
            {
                AideDebut.Text = "D'après les étapes attendues";
            }
        }

        /// <summary>Recalcule les décalages d'après le début réel de l'étape.</summary>
        private void DecalagesReels()
        {
            // A group has no start to measure gaps from.
            if (_attend.Count == 0 || _type == TypeEtape.Groupe)
            {
                return;
            }
            try
            {
                Planning plan = PlanningSaisi();
                Etape etape = plan[Id != 0 ? Id : IdProvisoire];
                // A step is measured from its first working moment, a key date from its start as
                // entered.
                DateTime ancre = _type == TypeEtape.Etape ? plan.CalendrierDe(etape).ProchainTravail(etape.Debut) : etape.Debut;
                for (int i = 0; i < _attend.Count; i++)
                {
                    // Each offset becomes the real gap the planning finds between that step and
                    // this start, so moving the start changes the offsets, not the list of steps.
                    _attend[i] = (_attend[i].Avant, plan.EcartReel(_attend[i].Avant, etape.Id, ancre));
                }
                AfficheAttentes();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Les étapes du projet que l'on peut attendre : ni la mienne, ni un groupe, ni une boucle, ni une déjà attendue.</summary>
        private List<(long Id, string Texte)> Attendables(long garder = 0)
        {
            long moi = Id != 0 ? Id : IdProvisoire;
            Planning plan = PlanningSaisi();
            return _lignesProjet.Rows.Cast<DataRow>()
                .Where(r => Convert.ToInt32(r["TYPEETAPE"]) != (int)TypeEtape.Groupe)
                .Select(r => (Id: Convert.ToInt64(r["IDETAPE"]), Texte: Txt(r["NOM"]).Trim()))
                .Where(x => x.Id != moi
                    && (x.Id == garder || _attend.All(a => a.Avant != x.Id))
                    && (x.Id == garder || !plan.CreeraitBoucle(x.Id, moi))).ToList();
        }

        private void AjouteAttente()
        {
            List<(long, string)> choix = Attendables();
            if (choix.Count == 0)
            {
                // Shown when every other step is already waited for, is a group or would make a
                // loop.
                Outils.Info("Aucune autre étape du projet ne peut être attendue par celle-ci.");
                return;
            }
            using (Popup_Enchainement po = new Popup_Enchainement(choix, 0, 0, MinutesJour))
            {
                if (po.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The new link is added first so that PlaceDebutSurAttentes takes it into account.
                _attend.Add((po.Avant, po.Decalage));
                AfficheAttentes();
                PlaceDebutSurAttentes();
            }
        }

        private void ModifieAttente()
        {
            // Reads the selected row's IDAVANT; nothing happens when it matches no entry.
            long id = TablesSP.Id(Apres, "IDAVANT");
            int i = _attend.FindIndex(a => a.Avant == id);
            if (i < 0)
            {
                return;
            }
            using (Popup_Enchainement po = new Popup_Enchainement(Attendables(id), id, _attend[i].DecalageMinutes, MinutesJour))
            {
                if (po.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // Replaced at the same index; the popup may have changed the waited-for step as
                // well as the offset.
                _attend[i] = (po.Avant, po.Decalage);
                AfficheAttentes();
                PlaceDebutSurAttentes();
            }
        }

        private void RetireAttente()
        {
            // An id of 0 means no row is selected; the start is not moved after removal.
            long id = TablesSP.Id(Apres, "IDAVANT");
            if (id == 0)
            {
                return;
            }
            _attend.RemoveAll(a => a.Avant == id);
            AfficheAttentes();
        }

        #endregion

        #region Validation

        /// <summary>
        /// Returns true when the form may close; every refusal shows a message.
        /// </summary>
        protected override bool Valide()
        {
            // Read-only form: only the percentage may be written, and only when _peutAvance allows
            // it.
            if (ModeOuverture != "Création" && !_peutModifier)
            {
                // Fiche lecture seule : on enregistre quand même l'avancement si le collaborateur peut le saisir
                // (autorisation seule, ou collaborateur rattaché à l'étape).
                if (_peutAvance)
                {
                    Bdd.Execute("UPDATE ETAPE SET POURCENT = @P WHERE IDETAPE = @I", ("@P", (int)Pourcent.Value), ("@I", Id));
                }
                return true;
            }
            if (Obligatoire.Refuse(Nom, _type == TypeEtape.Groupe ? "Donnez un nom au groupe." : "Donnez un nom à l'étape."))
            {
                return false;
            }
            // A step needs at least one minute; a key date or a group stores 0.
            if (_type == TypeEtape.Etape && MinutesSaisies() <= 0)
            {
                Outils.Info("Indiquez la durée de l'étape (ou cochez « Date clé » pour une date sans durée).");
                Duree.Focus();
                return false;
            }
            bool groupe = _type == TypeEtape.Groupe;
            // Groups do not count against the demo limit.
            if (ModeOuverture == "Création" && !groupe && LimitesDemo.RefuseEtape())
            {
                return false;
            }

            // Run before saving so the stored offsets match the start as it is now.
            DecalagesReels();
            DateTime debut = Debut.Value;
            if (_type == TypeEtape.Etape)
            {
                Planning envue = PlanningSaisi();
                // A step is stored with its first working moment as start, not the raw value
                // picked.
                debut = envue.CalendrierDe(envue[Id != 0 ? Id : IdProvisoire]).ProchainTravail(debut);
            }

            var etape = new Dictionary<string, object>
            {
                ["IDPROJET"] = _idProjet,
                ["IDGROUPE"] = Groupe.ValeurId == 0 ? (object)DBNull.Value : Groupe.ValeurId,
                ["NOM"] = Nom.Valeur.Trim(),
                ["TYPEETAPE"] = (int)_type,
                ["DEBUT"] = groupe ? (object)DBNull.Value : debut,
                ["DUREE"] = MinutesSaisies(),
                ["UNITEDUREE"] = _uniteAffichee,
                ["VERROUILLEE"] = (groupe || !Verrouillee.Checked) ? 0 : 1,
                ["POURCENT"] = _type == TypeEtape.Etape ? (int)Pourcent.Value : 0,
                ["COMMENTAIRE"] = VideEnNull(Commentaire.Valeur)
            };
            if (ModeOuverture == "Création")
            {
                // A new line goes after the project's last order number, or gets 1 if the project
                // has none.
                etape["ORDRE"] = Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(MAX(ORDRE), 0) + 1 FROM ETAPE WHERE IDPROJET = @P", ("@P", _idProjet)));
            }

            long[] coches = IntervenantsCoches();
            // The row, its collaborators and its incoming links are written together; on any error
            // the transaction is cancelled and the exception rethrown.
            Bdd.TransactionDebut();
            try
            {
                if (ModeOuverture == "Création")
                {
                    // The new id is kept in Id, so the deletions and inserts below point at the
                    // new row.
                    Id = Bdd.AjouteId("ETAPE", etape, "IDETAPE");
                }
                else
                {
                    Bdd.Modifie("ETAPE", etape, "IDETAPE", Id);
                }
                // Existing collaborators and incoming links are deleted and written again from the
                // form; a group ends up with neither.
                Bdd.Execute("DELETE FROM ETAPE_PERSONNE WHERE IDETAPE = @E", ("@E", Id));
                Bdd.Execute("DELETE FROM ENCHAINEMENT WHERE IDAPRES = @E", ("@E", Id));
                if (!groupe)
                {
                    foreach (long i in coches)
                    {
                        Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @I)", ("@E", Id), ("@I", i));
                    }
                    foreach ((long av, int dec) in _attend)
                    {
                        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @E, @D)", ("@A", av), ("@E", Id), ("@D", dec));
                    }
                }
                Bdd.TransactionFin();
            }
            catch
            {
                Bdd.TransactionAnnule();
                throw;
            }
            return true;
        }

        #endregion
        #region Helpers UI

        /// <summary>
        /// French culture for the day names in the end and start texts.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        private void Bouton(string texte, Action action, ref int y)
        {
            // Buttons stack at x 788, to the right of the grid.
            BoutonCampinGest b = Ajoute(new BoutonCampinGest { Text = texte, Location = new Point(788, y), Size = new Size(96, 26) });
            // The action runs through Protege, like the double-click on the grid.
            b.Click += (s, e) => Protege(action);
            BoutonsApres.Add(b);
            y += 32;
        }

        #endregion
    }
}
