/*
 * Shows one project at a time: a combo box picks the project, a Syncfusion SfDataGrid on the left
 * lists its steps and groups, and a Gantt control on the right draws the same rows, kept level
 * with the grid as it scrolls. Every edit goes to the database through Bdd and then calls
 * AfficheListe. That method reloads the planning computed by CalculProjet, rebuilds the grid table
 * and hands the same rows to the Gantt. Startup runs in a fixed order: the constructor builds the
 * controls, Load reads the toast setting, and Shown restores the screen saved in ECRAN.INI and
 * starts polling for changes made on other machines. Handlers run through Protege, so an exception
 * is shown and logged instead of closing the window.
 */
using CalculProjet;
using ZalriTix.Commun;
using ZalriTix.Etats;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ZalriTix.Fenetres;

/// <summary>
/// La fenêtre de travail : le projet affiché, sa liste d'étapes à gauche et son diagramme de
/// Gantt à droite. Les barres se déplacent et s'enchaînent à la souris : le calcul des dates
/// (CalculProjet) est rejoué et l'écran relu.
/// </summary>
public class Fen_Demarrage : Form
{
    // ------------------------------------------------------------------ Contrôles
    private readonly ToolStripStatusLabel Case1;
    /// <summary>
    /// Case1 shows the folder and licence state (AfficheDossier), Case2 has no writer in this
    /// class, and Case3 greets the connected user and opens the password dialog on click.
    /// </summary>
    private readonly ToolStripStatusLabel Case2;
    private readonly ToolStripStatusLabel Case3;
    /// <summary>
    /// Created in ConstruitMenu; its caption is set in DeclarationsGlobales and flipped in
    /// BasculeToasts, so both must agree on which caption matches which _casToast value.
    /// </summary>
    private ToolStripMenuItem ANNULE_TOASTS;
    /// <summary>
    /// Created disabled in ConstruitMenu and enabled only by FinInitialisation when LOGINAUTO.ini
    /// still holds an active automatic login.
    /// </summary>
    private ToolStripMenuItem Menu_AnnuleAutomatisme;
    private ToolStripMenuItem Menu_AnnuleAutomatismeDossier;

    /// <summary>
    /// Set by the "Changer de dossier" menu just before Close; Fermeture uses it to choose the
    /// confirmation question, and the FormClosed handler relaunches the program only while it is
    /// still true, so a refused confirmation resets it.
    /// </summary>
    private bool _changeDossier;
    /// <summary>1 : automatisme connu (on ne le répète plus) ; 0 : on le dit à chaque démarrage.</summary>
    private int _casToast;

    /// <summary>
    /// Filled by RemplitProjets; its SelectedIndexChanged handler is skipped while _remplit is true
    /// so that refilling the list does not reload the project.
    /// </summary>
    private System.Windows.Forms.ComboBox _choixProjet;
    private Label _finPrevue;
    /// <summary>
    /// Overlay label brought to front over the grid; AfficheListe shows it with a hint when no
    /// project is chosen or the project has no row.
    /// </summary>
    private Label _vide;

    /// <summary>La liste des étapes, à gauche du diagramme.</summary>
    private SfDataGrid _liste;
    /// <summary>
    /// Width 640 is the starting width of the grid panel; the Gantt takes whatever remains to its
    /// right.
    /// </summary>
    private Panel _zoneListe;    // panneau gauche : la liste seule
    private Panel _zoneGantt;    // panneau droit : le diagramme

    /// <summary>1 : ordre libre (l'utilisateur déplace les lignes) ; sinon ordre par date.</summary>
    private int _modeOrdre;
    /// <summary>
    /// _boutonOrdre's caption reflects _modeOrdre, the two arrow buttons are only visible in free
    /// order, and _boutonReplier toggles between "Tout replier" and "Tout déplier".
    /// </summary>
    private BoutonCampinGest _boutonOrdre, _boutonMonte, _boutonDescend, _boutonReplier;
    /// <summary>
    /// Every toolbar button, zoom button and the "Aujourd'hui" button, so AfficheListe can enable
    /// or disable them all at once depending on whether a project is shown.
    /// </summary>
    private readonly List<BoutonCampinGest> _boutonsProjet = new();
    /// <summary>Les groupes qu'on a repliés : absents = déplié (tout s'ouvre).</summary>
    private readonly HashSet<long> _replies = new();

    // ----- Affichage courant
    private long _projet;
    /// <summary>
    /// The planning last loaded by AfficheListe; printing, reordering, moves and link checks read
    /// it instead of reloading, so it must be refreshed after every database write.
    /// </summary>
    private CalculProjet.Planning? _planningAffiche;
    private CalculProjet.Calendrier? _calendrierAffiche;
    /// <summary>
    /// The exact rows bound to the grid, in display order and with collapsed groups' children
    /// missing; ImprimePlanning prints from it so paper matches screen.
    /// </summary>
    private DataTable? _tableListe;  // la liste telle qu'à l'écran
    /// <summary>
    /// Filled from Conflits on each AfficheListe; ImprimePlanning uses it to flag steps whose
    /// collaborator is busy elsewhere.
    /// </summary>
    private HashSet<long> _conflitsAffiches = new();       // les étapes de ce projet qui sont en conflit
    /// <summary>
    /// IDETAPE to percent done, rebuilt on each AfficheListe; PourcentGroupe weighs it by duration.
    /// </summary>
    private Dictionary<long, int> _pourcents = new();      // % fait de chaque étape
    private readonly Dictionary<ZoomGantt, BoutonCampinGest> _boutonsZoom = new();
    /// <summary>
    /// True only while RemplitProjets rebinds the combo box; the combo handler and the refresh
    /// timer both skip their work while it is set.
    /// </summary>
    private bool _remplit;       // pour ignorer l'événement déclenché en remplissant la liste
    private GanttControl? _gantt;

    /// <summary>
    /// Builds every control and hooks the window events; no database read happens here, all loading
    /// waits for Load and Shown.
    /// </summary>
    public Fen_Demarrage()
    {
        // Called first so it applies before any control is created; EchelleEcran.Applique runs
        // later on Load because AutoScaleMode is None and scaling is done by that helper instead.
        AffichagePropre.Active(this);
        Text = "SoftyGest Projet®";
        Font = Theme.Police;
        BackColor = Look.Fond;
        AutoScaleMode = AutoScaleMode.None;
        Load += (_, _) => EchelleEcran.Applique(this);
        ClientSize = new Size(1030, 751);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        // Called before the size and state lines above take effect on screen; the helper is given
        // the form so it can restore or record the window position.
        PositionFenetre.Memorise(this, true);
        KeyPreview = true;
        try
        {
            // The window icon is taken from the running executable; any failure leaves the default
            // icon, which is why the catch is empty.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        }
        catch (Exception) { }

        // ----- Barre d'état en bas de fenêtre -----
        var barre = new StatusStrip
        {
            // Notre couleur, et un trait en haut.
            SizingGrip = true,
            BackColor = Look.BarreEtat,
            ForeColor = Look.TexteTitre
        };
        // StatusStrip has no top border of its own, so a one-pixel line in Look.Cadre is drawn
        // across its full width on every paint.
        barre.Paint += (s, e) =>
        {
            using var pen = new Pen(Look.Cadre);
            e.Graphics.DrawLine(pen, 0, 0, barre.Width, 0);
        };
        // Spring makes Case1 absorb the free width, while Case2 and Case3 stay fixed at 330 pixels
        // each on its right.
        Case1 = new ToolStripStatusLabel { Spring = true };
        Case1.TextAlign = ContentAlignment.MiddleLeft;
        Case2 = new ToolStripStatusLabel
        {
            AutoSize = false,
            Width = 330,
            TextAlign = ContentAlignment.MiddleLeft,
            BorderSides = ToolStripStatusLabelBorderSides.Left
        };
        Case3 = new ToolStripStatusLabel
        {
            AutoSize = false,
            Width = 330,
            TextAlign = ContentAlignment.MiddleLeft,
            BorderSides = ToolStripStatusLabelBorderSides.Left
        };
        barre.Items.AddRange(new ToolStripItem[] { Case1, Case2, Case3 });
        Case3.ToolTipText = "Cliquez pour modifier votre mot de passe";
        Case3.MouseEnter += (s, e) => barre.Cursor = Cursors.Hand;
        Case3.MouseLeave += (s, e) => barre.Cursor = Cursors.Default;
        // Runs through Protege like the menu entries, so a database error while opening the
        // password dialog is reported instead of propagating.
        Case3.Click += (s, e) => Protege(MonMotDePasse);

        // Receives the project bar, toolbar and grid/Gantt area from ConstruitEcran; the padding
        // keeps them off the window edges.
        var couche = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8), BackColor = Look.Fond };
        ConstruitEcran(couche);

        var barreMenu = ConstruitMenu();
        MainMenuStrip = barreMenu;

        // WinForms docks controls from the last added to the first, so the Fill panel goes in
        // first and the menu and status bar added after it claim their edges before it takes the
        // remaining space.
        Controls.Add(couche);
        Controls.Add(barreMenu);
        Controls.Add(barre); // la barre d'état en dernier : elle s'accroche tout en bas de la fenêtre

        Load += (s, e) =>
        {
            // Reads the toast setting before Shown fires, so FinInitialisation already knows
            // whether to show its startup toasts.
            Protege(DeclarationsGlobales);
        };
        // Toute l'initialisation après l'affichage de la fenêtre.
        Shown += (s, e) => Protege(FinInitialisation);
        // Fermeture may set e.Cancel; an exception inside it is caught by Protege, and the window
        // then closes without the backup reminder.
        FormClosing += (s, e) => Protege(() => Fermeture(e));
        FormClosed += (s, e) =>
        {
            if (!_changeDossier)
                return;
            try
            {
                // On relance pour choisir un autre dossier.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, (Environment.ProcessPath == Application.ExecutablePath ? "" : "\"" + Application.ExecutablePath + "\" ") + "/changedossier") // sous Mono, ProcessPath est mono
                { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Outils.Erreur("Le logiciel n'a pas pu être relancé : relancez-le à la main." + Environment.NewLine + ex.Message);
            }
        };
        // The licence activation event is static, so the handler is removed on FormClosed;
        // otherwise a later activation would call AfficheDossier on a disposed window.
        ActivationAuto.ActivationReussie += AfficheDossier;
        FormClosed += (s, e) => ActivationAuto.ActivationReussie -= AfficheDossier;
    }

    /// <summary>
    /// Every user action goes through here: the action runs, and any exception resets the wait
    /// cursor and is shown and logged by JournalErreurs, leaving the window open.
    /// </summary>
    private void Protege(Action traitement)
    {
        try
        {
            traitement();
        }
        catch (Exception ex)
        {
            // Une erreur ne doit pas fermer le logiciel :
            // elle est montrée, journalisée, et l'utilisateur continue.
            Cursor = Cursors.Default;
            JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
        }
    }

    // ------------------------------------------------------------------ Chargement des données
    private static bool Droit(string droit) => Droits.Autorise(droit);

    /// <summary>Nombre d'enregistrements d'une table.</summary>
    private static long NbEnr(string table)
    {
        // Only plain identifiers (letter or underscore, then letters, digits or underscores) reach
        // the query, because the table name is pasted into the SQL text; anything else counts as 0
        // rows.
        if (!System.Text.RegularExpressions.Regex.IsMatch(table ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
            return 0;
        return Convert.ToInt64(Bdd.Valeur($"SELECT COUNT(*) FROM {table}"));
    }

    private void DeclarationsGlobales()
    {
        // Outils.Val on an empty or missing key gives 0, so by default the automation toasts are
        // shown.
        _casToast = (int)Outils.Val(Outils.IniLit("LOGINAUTO", "TOAST", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")));
        ANNULE_TOASTS.Text = (_casToast == 0
            ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
            : "Faire apparaître les messages au démarrage sur l'automatisme");
    }

    /// <summary>
    /// Tout ce qui suit l'affichage de la fenêtre : l'utilisateur voit la fenêtre apparaître,
    /// puis l'écran se remplit.
    /// </summary>
    private void FinInitialisation()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Order matters: the greeting and folder text first, then InitialiseEcran, which
            // restores the saved project and starts the change timer.
            AfficheBienvenue();
            AfficheDossier();
            InitialiseEcran();
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        // Automatismes (connexion + dossier) restés actifs : toast au démarrage
        var logAuto = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")).Trim();
        // Any value other than empty or 0 means automatic login is active; AnnuleAutomatisme
        // writes 0 to turn it off.
        if (logAuto != "" && logAuto != "0")
        {
            Menu_AnnuleAutomatisme.Enabled = true;
            if (_casToast == 0)
                Toast.Affiche("Vous avez automatisé l'accès à SoftyGest Projet sur votre profil." + Environment.NewLine + Environment.NewLine
                    + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
        }
        // A non-empty stored folder means the folder choice is automated; each toast is
        // independent, so both may appear at the same startup.
        if (Globales.DossierStocké != "")
        {
            Menu_AnnuleAutomatismeDossier.Enabled = true;
            if (_casToast == 0)
                Toast.Affiche("Vous avez automatisé l'accès à SoftyGest Projet pour la sélection du Dossier." + Environment.NewLine + Environment.NewLine
                    + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
        }
    }

    // ------------------------------------------------------------------ Actions de la première page
    private void OuvreCollaborateurs()
    {
        if (!Droit("P_PERSONNE")) return;
        using var fiche = new Fen_PersonneTableau();
        fiche.ShowDialog(this);
        if (!fiche.Modifie) return;
        // Son propre nom ou ses initiales ont pu changer : on relit l'identité et l'écran.
        AfficheBienvenue();
        // Refreshes both lists because collaborator initials are shown in the "Qui" column and in
        // conflict tooltips.
        RafraichitTout();
    }

    /// <summary>
    /// Looks up the connected user by PECLEUNIK; a user with an empty LOGIN is told how to fill the
    /// dialog with no old password before it opens.
    /// </summary>
    private void MonMotDePasse()
    {
        var pers = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (pers is null)
        {
            Outils.Info("Aucun collaborateur n'est connecté.");
            return;
        }
        if (Convert.ToString(pers["LOGIN"]).Trim() == "")
        {
            Outils.Info("Vous n'avez pas encore de mot de passe." + Environment.NewLine + Environment.NewLine
                        + "Dans la fenêtre qui va s'ouvrir, laissez l'ancien mot de passe vide et saisissez 2 fois le mot de passe que vous souhaitez.");
        }
        {
            using var fiche = new FEN_ModifPasse(Globales.gnUtilisateur);
            fiche.ShowDialog(this);
        }
    }

    // ------------------------------------------------------------------ Cases de la barre d'état
    private void AfficheBienvenue()
    {
        var pers = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (pers is null)
            return;
        int civ = pers["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(pers["CIVILITE"]);
        string civilite = civ switch { 1 => "Madame", 2 => "Mademoiselle", 3 => "Monsieur", _ => "" };
        Case3.Text = $" Bienvenue, {civilite} {Convert.ToString(pers["NOMPRENOM"]).Trim()}";
    }

    /// <summary>
    /// The text depends on two flags: CS mode adds "Client/Serveur" and optionally the
    /// remote-access note, while other modes show local bases; the activation flag picks registered
    /// or DEMO.
    /// </summary>
    private void AfficheDossier()
    {
        string version = Globales.gbActivé ? " - Version enregistrée" : " - Version DEMO";
        Case1.Text = Globales.ModeFonctionnement == "CS"
            ? $"Dossier : {Globales.gsNomBase} - Mode Client/Serveur" + (AccesDistant.Actif ? " (à distance, par Internet)" : "") + version
            : $"Dossier : {Globales.gsNomBase} - Mode monoposte <bases locales>" + version;
    }

    /// <summary>
    /// Skipped when no folder is open. On confirmation, the screen is saved first, then either the
    /// automatic backup routine runs or, lacking it, a reminder is offered when the last backup is
    /// too old.
    /// </summary>
    private void Fermeture(FormClosingEventArgs e)
    {
        if (Globales.RepDossier == "")
            return; // aucun dossier ouvert : rien à demander
        {
            if (!Outils.OuiNon(_changeDossier ? "Fermer le dossier « " + Globales.gsNomBase + " » pour en choisir un autre ?"
                                              : "Etes-vous certain de vouloir quitter SoftyGest Projet® ?"))
            {
                e.Cancel = true;
                _changeDossier = false;
            }
            else
            {
                // On mémorise l'écran.
                SauveEcran();
                // Sauvegarde à la fermeture
                string fichierSauvegarde = Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
                // Automatic backup takes priority when it applies and has a target folder; the
                // manual reminder below is only considered otherwise.
                if (SauvegardeAuto.Concerne && SauvegardeAuto.Dossier() != "")
                {
                    SauvegardeAuto.Fermeture(this);
                }
                else if (Droits.VerifGroupware("P_SAUVEGARDE", 0) && Globales.gbActivé && !AccesDistant.Actif)
                {
                    DateTime? derniere = DateIni(Outils.IniLit("SAUVEGARDE", "DATE", "", fichierSauvegarde));
                    int jours = (int)Outils.Val(Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "", fichierSauvegarde));
                    // A missing or zero interval falls back to 7 days; with that default, a backup
                    // 8 days old prompts and one 7 days old does not, because the test is strictly
                    // greater.
                    if (jours == 0) jours = 7;
                    // A missing or unreadable date counts as never backed up, so the question is
                    // asked.
                    if (derniere is null || (DateTime.Today - derniere.Value).Days > jours)
                    {
                        if (Outils.OuiNon("La dernière sauvegarde des bases de données date de plus de " + jours + " jour(s)."
                                          + Environment.NewLine + "Désirez-vous lancer une sauvegarde maintenant ?"))
                        {
                            using var fiche = new FEN_Sauvegarde();
                            fiche.ShowDialog(this);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lit une date yyyyMMdd écrite dans un .ini ; null si elle est absente ou illisible.
    /// </summary>
    private static DateTime? DateIni(string s)
    {
        s = (s ?? "").Trim();
        return s.Length >= 8 && DateTime.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
                                                       DateTimeStyles.None, out DateTime d)
            ? d : null;
    }

    // ------------------------------------------------------------------ Menu
    private ToolStripMenuItem Option(ToolStripItemCollection parent, string libelle, Action? action = null)
    {
        var mi = new ToolStripMenuItem(libelle);
        if (action is not null)
            mi.Click += (s, e) => Protege(action);
        parent.Add(mi);
        return mi;
    }

    private static void Separateur(ToolStripItemCollection parent) => parent.Add(new ToolStripSeparator());

    /// <summary>
    /// Builds the four top menus; items needing rights check them when clicked, not when built,
    /// except the licence item whose Enabled is decided once here.
    /// </summary>
    private MenuStrip ConstruitMenu()
    {
        var menu = new MenuStrip { BackColor = Color.White, Font = Theme.Police, Padding = new Padding(6, 4, 0, 4) };

        // --- Fichier ---
        var fichier = Option(menu.Items, "Fichier");
        var mFichier = fichier.DropDownItems;
        // Sets _changeDossier before Close so Fermeture asks the folder question and FormClosed
        // relaunches the program.
        Option(mFichier, "Changer de dossier...", () => { _changeDossier = true; Close(); });
        Option(mFichier, "Changer d'utilisateur (Touche F1)", ChangeUtilisateur);
        Separateur(mFichier);
        Option(mFichier, "Quitter", Close);

        // --- Projets ---
        var projets = Option(menu.Items, "Projets");
        var mProjets = projets.DropDownItems;
        Option(mProjets, "Nouveau projet...", NouveauProjet);
        Option(mProjets, "Modifier le projet affiché...", ModifieProjet);
        Option(mProjets, "Supprimer le projet affiché", SupprimeProjet);
        Separateur(mProjets);
        Option(mProjets, "Liste de tous les projets (terminés compris)...", ListeProjets);
        Separateur(mProjets);
        Option(mProjets, "Vue par collaborateur...", VueIntervenants);
        Separateur(mProjets);
        Option(mProjets, "Imprimer le projet...", ImprimePlanning);
        Option(mProjets, "Imprimer les étapes d'un collaborateur...", ImprimeIntervenants);

        // --- Paramétrage ---
        var parametrage = Option(menu.Items, "Paramétrage");
        var mParam = parametrage.DropDownItems;
        Option(mParam, "Collaborateurs...", OuvreCollaborateurs);
        Option(mParam, "Groupes de collaborateurs...", () =>
        {
            if (!Droit("P_PERSONNE")) return;
            using var fiche = new Fen_GroupePersTableau();
            fiche.ShowDialog(this);
            if (fiche.Modifie) RafraichitTout();
        });
        Option(mParam, "Horaires et jours fermés...", () =>
        {
            if (Fen_HorairesFermetures.Ouvre(this)) RafraichitTout();
        });
        // Created without an action because its Click needs the item itself: it writes the
        // opposite of the current check and then rereads the folder setting rather than trusting
        // the toggle.
        var conflits = Option(mParam, "Vérifier les conflits entre projets");
        conflits.Click += (s, e) => Protege(() =>
        {
            if (!Droit("P_INTERVENANT")) return;
            EcritConflitsProjets(!conflits.Checked);
            conflits.Checked = DonneesProjet.ConflitsEntreProjets();
            RafraichitTout();
        });
        // Est relu à CHAQUE ouverture du menu Paramétrage : la case suit le paramètre du dossier sans redémarrer.
        parametrage.DropDownOpening += (s, e) =>
        {
            // Any read failure here is swallowed so opening the menu never shows an error; the
            // check mark simply keeps its last value.
            try { conflits.Checked = DonneesProjet.ConflitsEntreProjets(); } catch (Exception) { }
        };
        Separateur(mParam);
        Option(mParam, "Paramétrage des coordonnées de votre entreprise", () => { Fiche_Societe.Ouvre(this); });
        Option(mParam, "Modifier mon mot de passe...", MonMotDePasse);
        Option(mParam, "Groupwares (droits d'accès)", () =>
        {
            if (!Droit("P_GROUPWARE")) return;
            using var fiche = new Fen_GroupwareTableau();
            fiche.ShowDialog(this);
        });
        Separateur(mParam);
        Option(mParam, "Accès à distance (téléphones, PC portables)", () =>
        {
            if (!Droit("P_GROUPWARE")) return;
            using var fiche = new Fen_Telephones();
            fiche.ShowDialog(this);
        });

        // --- ? ---
        var aide = Option(menu.Items, "?");
        var mAide = aide.DropDownItems;
        Option(mAide, "A propos de SoftyGest Projet®", () =>
        {
            using var fiche = new FEN_APropos();
            fiche.ShowDialog(this);
        });
        Option(mAide, "Besoin d'un accès distant ?", () =>
        {
            using var fiche = new FEN_TIPSACCESDISTANT();
            fiche.ShowDialog(this);
        });
        Separateur(mAide);
        Option(mAide, "Sauvegarder les données", () =>
        {
            if (!Droit("P_SAUVEGARDE")) return;
            if (AccesDistant.Actif)
            {
                Outils.Info("La sauvegarde ne peut pas se faire à distance." + Environment.NewLine + Environment.NewLine + "Lancez-la depuis un poste du bureau.");
                return;
            }
            SauveEcran();
            using var fiche = new FEN_Sauvegarde();
            fiche.ShowDialog(this);
        });
        if (Globales.ModeFonctionnement == "CS")
            Option(mAide, "Répertoire de sauvegarde...", () =>
            {
                if (!Droit("P_SAUVEGARDE")) return;
                if (AccesDistant.Actif)
                {
                    Outils.Info("Ce réglage se fait depuis un poste du bureau.");
                    return;
                }
                using var fiche = new FEN_SauvegardeAuto(false);
                fiche.ShowDialog(this);
            });
        Option(mAide, "Restaurer une sauvegarde", () =>
        {
            if (!Droit("P_RESTAURE")) return;
            // In client/server mode, restoring replaces the folder's databases, so it is refused
            // away from the server machine or over remote access, and refused while other stations
            // are connected.
            if (Globales.ModeFonctionnement == "CS")
            {
                // La restauration remplace les bases du dossier : tous les autres postes
                // doivent être fermés avant.
                if (!Dossiers.ServeurSurCePC(Globales.gsNomBase) || AccesDistant.Actif)
                {
                    Outils.Info("La restauration se fait sur le PC serveur." + Environment.NewLine + Environment.NewLine
                                + "Lancez SoftyGest Projet sur le PC serveur, ouvrez ce dossier, puis relancez la restauration.");
                    return;
                }
                var encore = Licence.AutresPostesDuDossier();
                if (encore.Count > 0)
                {
                    // Shows at most ten connected stations so the message stays readable.
                    Outils.Info("D'autres postes sont connectés à ce dossier :" + Environment.NewLine + Environment.NewLine
                                + string.Join(Environment.NewLine, encore.Take(10))
                                + Environment.NewLine + Environment.NewLine
                                + "Fermez SoftyGest Projet sur ces postes (et sur les téléphones), puis relancez la restauration.");
                    return;
                }
            }
            using var fiche = new FEN_Restaure();
            // DialogResult.Abort from the restore dialog closes the whole application.
            if (fiche.ShowDialog(this) == DialogResult.Abort) Application.Exit();     // restauration faite (ou base touchée) : on ferme
        });
        Separateur(mAide);
        var minfo = Option(mAide, "Enregistrer/désenregistrer la licence achetée de SoftyGest Projet®", Enregistrement);
        // Evaluated once while building the menu; a later change of server address is not
        // reflected until the window is rebuilt.
        minfo.Enabled = LicenceModifiableIci;
        Option(mAide, "Licences flottantes : postes connectés", () =>
        {
            using var liste = new Fen_PostesConnectes();
            liste.ShowDialog(this);
        });
        Separateur(mAide);
        // Both automation items start disabled; FinInitialisation enables each one only if the
        // matching automation is active.
        Menu_AnnuleAutomatisme = Option(mAide, "Annuler automatisme de connexion sur ce PC", AnnuleAutomatisme);
        Menu_AnnuleAutomatisme.Enabled = false;
        Menu_AnnuleAutomatismeDossier = Option(mAide, "Annuler automatisme de dossier sur ce PC", AnnuleAutomatismeDossier);
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        ANNULE_TOASTS = Option(mAide, "Ne pas faire apparaître les messages au démarrage sur l'automatisme", BasculeToasts);
        Separateur(mAide);
        Option(mAide, "Prise de contrôle à distance (Société O.2.C)", () =>
        {
            // Outil d'aide, installé à côté du logiciel.
            string prog = Path.Combine(AppContext.BaseDirectory, "AideDistantBELVIDEX.exe");
            // The helper is only looked for next to the program files; if it is absent the user is
            // told instead of starting anything.
            if (File.Exists(prog))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(prog) { UseShellExecute = true });
            else
                Outils.Info("Le programme de prise de contrôle à distance (AideDistantBELVIDEX.exe) n'est pas installé.");
        });

        return menu;
    }

    /// <summary>
    /// Writes 0 to LOGINAUTO, which FinInitialisation treats as inactive; if the ini cannot be
    /// written nothing else changes and the menu stays enabled.
    /// </summary>
    private void AnnuleAutomatisme()
    {
        if (!Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")))
        {
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
            return;
        }
        Menu_AnnuleAutomatisme.Enabled = false;
        Outils.Info("L'automatisme de connexion a bien été annulé." + Environment.NewLine + Environment.NewLine
                    + "Lors du prochain démarrage de SoftyGest Projet, il sera nécessaire de sélectionner un utilisateur et de saisir un mot de passe.");
    }

    /// <summary>
    /// Clears both the stored folder and the in-memory copy so the current session also stops
    /// reporting the automation.
    /// </summary>
    private void AnnuleAutomatismeDossier()
    {
        Dossiers.DossierAuto = "";
        Globales.DossierStocké = "";
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        Outils.Info("L'automatisme de sélection de Dossier bien été annulé." + Environment.NewLine + Environment.NewLine
                    + "Lors du prochain démarrage de SoftyGest Projet, il sera nécessaire de sélectionner un Dossier.");
    }

    /// <summary>
    /// Reads the current state from _casToast (non-zero means toasts are hidden), writes the
    /// opposite to the ini, and only updates the field and caption once the write succeeded.
    /// </summary>
    private void BasculeToasts()
    {
        string fichier = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        bool actif = _casToast != 0;   // vrai : les messages sont aujourd'hui masqués
        if (!Outils.IniEcrit("LOGINAUTO", "TOAST", actif ? "0" : "1", fichier))
        {
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
            return;
        }
        _casToast = actif ? 0 : 1;
        ANNULE_TOASTS.Text = actif
            ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
            : "Faire apparaître les messages au démarrage sur l'automatisme";
        Outils.Info(actif
            ? "Les messages sur l'automatisme seront bien affichés au démarrage du logiciel."
            : "Les messages sur l'automatisme ne seront plus affichés au démarrage du logiciel.");
    }

    /// <summary>
    /// La licence ne se modifie que là où est la base de données : en monoposte, ou sur le
    /// poste serveur.
    /// </summary>
    private static bool LicenceModifiableIci
    {
        // Licence changes are allowed in single-user mode, on the machine hosting the server, or
        // when the configured server address resolves to this machine.
        get
        {
            if (Globales.ModeFonctionnement != "CS") return true;       // monoposte : le local, c'est la prod
            if (Dossiers.ServeurSurCePC(Globales.gsNomBase)) return true; // le serveur même
            return AdresseDeCePC(Globales.gsAdresseServeur);
        }
    }

    /// <summary>Pour les PC qui montent le serveur par son adresse IP, et pas par son nom.</summary>
    internal static bool AdresseDeCePC(string adresse)
    {
        adresse = (adresse ?? "").Trim();
        if (adresse == "")
            return false;

        if (adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || adresse == "127.0.0.1" || adresse == "::1"
            || adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            var mes = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            // TryParse rejects names here, so only IP literals are compared against the local
            // address list.
            return System.Net.IPAddress.TryParse(adresse, out System.Net.IPAddress? ip) && mes.Any(l => l.Equals(ip));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Checked twice: the menu item is already disabled on client stations, and the property is
    /// re-evaluated here before the rights check.
    /// </summary>
    private void Enregistrement()
    {
        if (!LicenceModifiableIci)
            return; // rien ne doit se faire depuis le poste client

        if (!Droit("P_LICENCE")) return;

        {
            using var fiche = new Fen_Enregistrement();
            fiche.ShowDialog(this);
        }
        AfficheDossier(); // mode DEMO -> version enregistrée dans la barre
    }

    // ------------------------------------------------------------------ Ecran
    private string FichierEcran => Path.Combine(Globales.RepDossier, "ECRAN.INI");

    /// <summary>
    /// Builds the project bar, the toolbar and the grid/Gantt pair, then cross-wires their events
    /// so selection, scrolling and row geometry stay shared between the two views.
    /// </summary>
    private void ConstruitEcran(Panel zone)
    {
        // ----- Bandeau du haut : le choix du projet affiché.
        var haut = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Bordeaux, Padding = new Padding(14, 0, 14, 0) };
        var libProjet = new Label
        {
            Text = "Projet",
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F),
            Location = new Point(14, 13)
        };
        _choixProjet = new System.Windows.Forms.ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10F),
            Location = new Point(70, 10),
            Width = 360
        };
        // Ignored while RemplitProjets rebinds the list; otherwise the chosen IDPROJET is
        // displayed and saved.
        _choixProjet.SelectedIndexChanged += (s, e) => { if (!_remplit) Protege(() => AfficheProjet(ProjetDeLaListe())); };
        _choixProjet.DropDownClosed += (s, e) =>
        {
            // On rend le clavier à la liste des étapes.
            BeginInvoke(new Action(() => _liste?.Focus()));
        };
        // La date de fin au plus tôt, en blanc sur le fond.
        _finPrevue = new Label
        {
            Dock = DockStyle.Right,
            AutoSize = false,
            Width = 420,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F)
        };
        haut.Controls.AddRange(new Control[] { libProjet, _choixProjet, _finPrevue });

        // ----- Barre d'outils : les actions sur le projet affiché.
        var outils = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Color.FromArgb(246, 247, 249),
            Padding = new Padding(10, 7, 10, 0),
            WrapContents = false
        };
        // Local factory: every toolbar button gets the same height and margin, routes its click
        // through Protege and is registered in _boutonsProjet so it follows the "project shown"
        // state.
        BoutonCampinGest Bouton(string texte, int largeur, Action a)
        {
            var bttn = new BoutonCampinGest { Text = texte, Size = new Size(largeur, 28), Margin = new Padding(0, 0, 8, 0) };
            bttn.Click += (s, e) => Protege(a);
            outils.Controls.Add(bttn);
            _boutonsProjet.Add(bttn);
            return bttn;
        }
        Bouton("+ Étape", 90, () => NouvelleLigne(TypeEtape.Etape)).Principal = true;
        Bouton("+ Groupe", 90, () => NouvelleLigne(TypeEtape.Groupe));
        _boutonReplier = Bouton("Tout replier", 100, ReplieTout);
        Bouton("Enchaîner...", 100, EnchaineChoisie);
        Bouton("Verrouiller", 100, BasculeVerrou);
        Bouton("Collaborateurs", 110, OuvreCollaborateurs);
        Bouton("Par collaborateur", 130, VueIntervenants);
        Bouton("Fiche du projet", 120, () =>
        {
            if (Fiche_Projet.Modifie(this, _projet))
                RafraichitTout();
        });
        Bouton("Imprimer...", 100, ImprimePlanning);
        _boutonOrdre = Bouton("Ordre : par date", 130, BasculeOrdre);
        _boutonOrdre.Margin = new Padding(14, 0, 4, 0);
        _boutonMonte = Bouton("▲", 34, () => DeplaceLigne(-1));
        _boutonMonte.Margin = new Padding(0, 0, 2, 0);
        _boutonDescend = Bouton("▼", 34, () => DeplaceLigne(1));
        // L'étendue du diagramme
        outils.Controls.Add(new Label { Text = "Zoom", AutoSize = true, Margin = new Padding(14, 7, 6, 0), ForeColor = Theme.Gris, Font = Theme.Police });
        // One button per zoom level, keyed in _boutonsZoom so MarqueZoom can highlight the active
        // level.
        foreach (var (z, libelle) in new[] { (ZoomGantt.Heures, "Heures"), (ZoomGantt.Jours, "Jours"), (ZoomGantt.Semaines, "Semaines"), (ZoomGantt.Mois, "Mois") })
        {
            var bttn = new BoutonCampinGest { Text = libelle, Size = new Size(76, 28), Margin = new Padding(0, 0, 2, 0) };
            bttn.Click += (s, e) => Protege(() => ChoisitZoom(z));
            outils.Controls.Add(bttn);
            _boutonsZoom[z] = bttn;
            _boutonsProjet.Add(bttn); // désactivé sans projet, comme les autres actions du projet
        }
        var bttnAuj = new BoutonCampinGest { Text = "Aujourd'hui", Size = new Size(96, 28), Margin = new Padding(10, 0, 0, 0) };
        // Recentres on the current time and saves the new view start in ECRAN.INI.
        bttnAuj.Click += (s, e) => Protege(() => { _gantt.Centre(DateTime.Now); SauveEcran(); });
        outils.Controls.Add(bttnAuj);
        _boutonsProjet.Add(bttnAuj);

        // ----- Le centre : à gauche les étapes (la liste), à droite un diagramme de Gantt.
        var centre = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond, Padding = new Padding(0, 10, 0, 0) };

        // Le panneau gauche : la liste des étapes.
        _zoneListe = new Panel { Dock = DockStyle.Left, Width = 640 };
        Look.Carte(_zoneListe);

        // Les colonnes : le nom de l'étape, ses dates, sa durée, son avancement et ses collaborateurs.
        _liste = TablesSP.Table(_zoneListe, 0, 0, 600, 400, AnchorStyles.Left | AnchorStyles.Top,
            ("NOMAFF", "Étape", 0, null),
            ("DEBUTTXT", "Début", 92, null),
            ("DUREETXT", "Durée", 62, null),
            ("FINTXT", "Fin", 92, null),
            ("POURCENTTXT", "% fait", 58, null),
            ("QUI", "Qui", 80, null));
        _liste.Dock = DockStyle.Fill;
        _liste.RowHeight = 30;
        // The Gantt header is also set to 48, so grid row N and Gantt row N sit at the same height
        // on screen.
        _liste.HeaderRowHeight = 48; // même hauteur que l'en-tête du diagramme
        // Sorting by column is off because the row order is the project's own order (free or by
        // date) built by AfficheListe.
        _liste.AllowSorting = false;   // l'ordre du projet
        _liste.AllowFiltering = false;
        _liste.SelectionChanged += (s, e) =>
        {
            // The grid selection drives the Gantt: the same step is selected and scrolled into
            // view there.
            long id = TablesSP.Id(_liste, "IDETAPE");
            _gantt?.Choisit(id);
            _gantt?.MontreEtape(id);
        };
        _liste.QueryCellStyle += StyleLigne;
        // Cliquer le résumé d'un groupe le déplie ou le replie.
        _liste.CellClick += (s, e) =>
        {
            // Only a click on the name cell of a data row toggles a group, so clicking its dates
            // or the header does nothing.
            if (e.DataRow.RowType != RowType.DefaultRow || e.DataColumn.GridColumn.MappingName != "NOMAFF")
                return;
            DataRowView? v = e.DataRow.RowData as DataRowView;
            if (v is not null && Convert.ToInt32(v["TYPE"]) == (int)TypeEtape.Groupe)
                Protege(() => Replie(Convert.ToInt64(v["IDETAPE"])));
        };
        _liste.CellDoubleClick += (s, e) =>
        {
            if (e.DataRow.RowType == RowType.DefaultRow)
                Protege(ModifieLigne);
        };
        _liste.ContextMenuStrip = MenuListe();
        _vide = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Gris,
            Font = new Font("Segoe UI", 11F),
            BackColor = Color.White,
            Visible = false
        };
        _zoneListe.Controls.Add(_liste);
        _zoneListe.Controls.Add(_vide);
        // The empty-state label sits over the grid; AfficheListe toggles its visibility.
        _vide.BringToFront();

        // Le panneau droit : le diagramme de Gantt.
        var separe = new Panel { Dock = DockStyle.Left, Width = 10, BackColor = Look.Fond };
        _zoneGantt = new Panel { Dock = DockStyle.Fill };
        Look.Carte(_zoneGantt);
        _gantt = new GanttControl { Dock = DockStyle.Fill, HauteurEntete = 48 }; // même hauteur que l'en-tête de la liste
        // The Gantt asks the form for each row's rectangle so its bars line up with the grid rows
        // even when the grid scrolls.
        _gantt.RectangleLigne = RectangleLigne;
        // The reverse of the grid's SelectionChanged: selecting a bar selects the same step in the
        // grid.
        _gantt.LigneChoisie += (id) => TablesSP.Selectionne(_liste, "IDETAPE", id);
        _gantt.OuvreFiche += (id) => Protege(ModifieLigne);
        // Right-clicking a bar opens the same context menu as the grid, shown at the Gantt point;
        // its Opening handler reads the grid's selected row.
        _gantt.MenuLigne += (id, pt) => _liste.ContextMenuStrip.Show(_gantt, pt);
        _gantt.Deplacement += (id, debut, duree) => Protege(() => Deplace(id, debut, duree));
        _gantt.NouveauLien += (a, b) => Protege(() => AjouteLien(a, b));
        _gantt.SupprimeLien += (l) => Protege(() => SupprimeLien(l));
        _gantt.ModifieLien += (l) => Protege(() => ModifieLien(l));
        // La molette sur le Gantt est renvoyée à la liste : elle déroule.
        _gantt.MoletteVerticale += (delta) =>
        {
            try
            {
                // One notch scrolls three rows; only the sign of delta is used, so a
                // high-resolution wheel still moves three rows per event. Out-of-range values
                // throw and are ignored.
                _liste.TableControl.VerticalScroll.Value -= Math.Sign(delta) * 3; // 3 lignes par cran, comme la molette sur la liste
            }
            catch (Exception) { }
        };
        // Any pan or zoom done inside the Gantt updates the zoom buttons and is saved.
        _gantt.VueChangee += () => { MarqueZoom(); SauveEcran(); };
        // Le diagramme suit le défilement de la liste.
        _liste.TableControl.ScrollRows.Changed += (s, e) => _gantt.Invalidate();
        _liste.TableControl.Paint += (s, e) => _gantt.Invalidate();

        _zoneGantt.Controls.Add(_gantt);
        centre.Controls.Add(_zoneGantt);
        centre.Controls.Add(separe);
        // Added after the Fill panel and the separator so, with docking order, the list takes the
        // left edge, the 10-pixel gap follows, and the Gantt fills the rest.
        centre.Controls.Add(_zoneListe);
        zone.Controls.Add(centre);
        zone.Controls.Add(outils);
        // Among the two Top-docked panels the last added is docked first, so the project bar sits
        // above the toolbar.
        zone.Controls.Add(haut);

        // KeyPreview is on, so these keys are seen before the focused control. F1 always changes
        // user; Ctrl+Up/Down reorders only in free order, with a project shown, and not while the
        // project combo has focus.
        KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.F1)
            {
                e.Handled = true;
                Protege(ChangeUtilisateur);
                return;
            }
            // Ctrl+flèches : monte ou descend la ligne choisie, en ordre libre.
            if (e.Control && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                && _modeOrdre == 1 && _projet != 0 && !_choixProjet.Focused) // pas quand la liste des projets a le clavier
            {
                e.Handled = e.SuppressKeyPress = true;
                Protege(() => DeplaceLigne(e.KeyCode == Keys.Up ? -1 : 1));
            }
        };
    }

    /// <summary>Les touches passent d'abord par le diagramme, quand un projet est affiché.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_projet != 0 && _gantt is not null && _gantt.FlecheFenetre(keyData, this))
            return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ----- Le menu qui s'ouvre sur un clic droit.
    private ContextMenuStrip MenuListe()
    {
        // Items are addressed by position in Opening: index 0 is "Modifier..." and index 9 is
        // "Supprimer", so inserting items above them shifts those indexes.
        var m = new ContextMenuStrip { Font = Theme.Police };
        m.Items.Add("Modifier...", null, (s, e) => Protege(ModifieLigne));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Nouvelle étape...", null, (s, e) => Protege(() => NouvelleLigne(TypeEtape.Etape)));
        m.Items.Add("Nouvelle date clé...", null, (s, e) => Protege(() => NouvelleLigne(TypeEtape.DateCle)));
        m.Items.Add("Nouveau groupe...", null, (s, e) => Protege(() => NouvelleLigne(TypeEtape.Groupe)));
        m.Items.Add(new ToolStripSeparator());
        var verrou = (ToolStripMenuItem)m.Items.Add("Verrouiller", null, (s, e) => Protege(BasculeVerrou));
        ToolStripItem enchaine = m.Items.Add("Enchaîner après...", null, (s, e) => Protege(EnchaineChoisie));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Supprimer", null, (s, e) => Protege(SupprimeLigne));
        m.Opening += (s, e) =>
        {
            var v = _liste.SelectedItem as DataRowView;
            // No project means no menu at all.
            if (_projet == 0) { e.Cancel = true; return; }
            bool aLigne = v is not null;
            m.Items[0].Enabled = m.Items[9].Enabled = aLigne; // modifier / supprimer
            // Lock and chain entries only show for a step or key date, not for a group; the lock
            // caption follows the current VERROU value.
            bool etape = aLigne && Convert.ToInt32(v["TYPE"]) != (int)TypeEtape.Groupe;
            verrou.Visible = enchaine.Visible = etape;
            if (etape)
            {
                verrou.Text = Convert.ToInt32(v["VERROU"]) == 1 ? "Déverrouiller" : "Verrouiller";
            }
        };
        return m;
    }

    // ------------------------------------------------------------------ Le choix du projet

    /// <summary>Remplit la case du projet : tous ceux qui sont encore en cours.</summary>
    private void RemplitProjets()
    {
        // Lists unfinished projects plus the displayed one even if finished, so the combo can
        // always show what is on screen.
        DataTable t = Bdd.Requete("SELECT IDPROJET, NOM FROM PROJET WHERE COALESCE(TERMINE, 0) = 0 OR IDPROJET = @P ORDER BY " + Bdd.Alpha("NOM"),
                                  ("@P", _projet));
        _remplit = true;
        try
        {
            _choixProjet.DisplayMember = "NOM";
            _choixProjet.ValueMember = "IDPROJET";
            _choixProjet.DataSource = t;
            // FindIndex gives -1 when _projet is 0 or absent, and SelectedIndex -1 leaves the
            // combo with no selection.
            int i = t.Rows.Cast<DataRow>().ToList().FindIndex(r => Convert.ToInt64(r["IDPROJET"]) == _projet);
            _choixProjet.SelectedIndex = i;
        }
        finally
        {
            _remplit = false;
        }
    }

    /// <summary>
    /// Returns 0 when nothing is selected, which AfficheProjet treats as "no project".
    /// </summary>
    private long ProjetDeLaListe() => _choixProjet.SelectedItem is DataRowView v ? Convert.ToInt64(v["IDPROJET"]) : 0;

    /// <summary>
    /// Affiche un projet ; 0 s'il n'existe plus.
    /// </summary>
    internal void AfficheProjet(long id)
    {
        // A project deleted elsewhere becomes 0, which shows the empty state instead of failing on
        // missing rows.
        if (id != 0 && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET WHERE IDPROJET = @P", ("@P", id))) == 0)
            id = 0;
        _projet = id;
        // Collapsed state is per display, so a newly shown project opens with every group
        // expanded.
        _replies.Clear(); // le projet s'ouvre tous groupes dépliés
        RemplitProjets();
        AfficheListe(true);
        SauveEcran();
    }

    // ------------------------------------------------------------------ Impression du programme

    /// <summary>
    /// Imprime le projet : les lignes de la liste telles qu'à l'écran, à gauche, et le
    /// diagramme à droite.
    /// </summary>
    private void ImprimePlanning()
    {
        // _planningAffiche : le programme imprimé doit correspondre à ce qui est
        // à l'écran, groupes repliés/dépliés compris.
        if (_projet == 0 || _planningAffiche is null || _tableListe is null || _tableListe.Rows.Count == 0)
        {
            Outils.Info("Aucune étape à imprimer : choisissez un projet qui a des étapes.");
            return;
        }
        var pl = _planningAffiche;
        // Names are reread from ETAPE because grid names carry indentation, arrows and icons.
        Dictionary<long, string> noms = Bdd.Requete("SELECT IDETAPE, NOM FROM ETAPE WHERE IDPROJET = @P", ("@P", _projet)).Rows.Cast<DataRow>()
            .ToDictionary(r => Convert.ToInt64(r["IDETAPE"]), r => Convert.ToString(r["NOM"]).Trim());
        var lignes = new List<LigneImpression>();
        foreach (DataRow l in _tableListe.Rows)
        {
            long id = Convert.ToInt64(l["IDETAPE"]);
            var type = (TypeEtape)Convert.ToInt32(l["TYPE"]);
            DateTime? deb = null, fin = null;
            int pct = 0;
            // A group gets its computed span and weighted percent; a key date ends where it
            // starts; a step ends at the planning's computed end.
            if (type == TypeEtape.Groupe)
            {
                var g = pl.DatesGroupe(id);
                if (g.HasValue) { deb = g.Value.Debut; fin = g.Value.Fin; }
                pct = PourcentGroupe(id);
            }
            else
            {
                deb = pl[id].Debut;
                fin = type == TypeEtape.DateCle ? pl[id].Debut : pl.Fin(id);
                pct = _pourcents.GetValueOrDefault(id);
            }
            lignes.Add(new LigneImpression(id, type, noms.GetValueOrDefault(id, ""),
                Convert.ToInt32(l["NIVEAU"]), deb, fin, Convert.ToString(l["QUI"]), pct,
                type != TypeEtape.Groupe && pl[id].Verrouillee, _conflitsAffiches.Contains(id)));
        }
        // Rows with no start (groups with no dated content) are left out when computing the
        // printed range; with none at all the range collapses to today.
        var brut = lignes.Where(l => l.Debut != null).ToList();
        DataTable proj = Bdd.Requete("SELECT NOM, CLIENT FROM PROJET WHERE IDPROJET = @P", ("@P", _projet));
        using var apercu = new Fen_ImpressionGantt(new DonneesImpressionGantt
        {
            Projet = proj.Rows.Count > 0 ? Convert.ToString(proj.Rows[0]["NOM"]).Trim() : "",
            Client = proj.Rows.Count > 0 ? Convert.ToString(proj.Rows[0]["CLIENT"]).Trim() : "",
            FinPrevue = _finPrevue.Text,
            Lignes = lignes,
            Calendrier = _calendrierAffiche,
            // Les enchaînements, pour les flèches du diagramme imprimé.
            Liens = pl.Enchainements.Select(l => (l.Avant, l.Apres)).ToList(),
            // Bornes du programme imprimé : de la première barre à la dernière.
            Du = brut.Count > 0 ? brut.Min(l => l.Debut!.Value).Date : DateTime.Today,
            Au = brut.Count > 0 ? brut.Max(l => (l.Fin ?? l.Debut!.Value)).Date : DateTime.Today
        }, FichierEcran);
        apercu.ShowDialog(this);
    }

    /// <summary>Impression des étapes par collaborateur.</summary>
    private void ImprimeIntervenants()
    {
        // The collaborator print starts at the left edge of the visible Gantt, or today when there
        // is none, and covers 30 days.
        DateTime du = _gantt?.DebutVisible.Date ?? DateTime.Today;
        using var fiche = new Fen_ImpressionIntervenants(FichierEcran, du, du.AddDays(30), 0);
        fiche.ShowDialog(this);
    }

    private void VueIntervenants()
    {
        // Les étapes ont pu changer dans la vue par collaborateur : on relit tout.
        if (Fen_VueIntervenants.Ouvre(this, FichierEcran, _gantt.DebutVisible, _gantt.Zoom))
            RafraichitTout();
    }

    // ------------------------------------------------------------------ Actions

    private void NouveauProjet()
    {
        // Fiche_Projet.Nouveau returns 0 when cancelled, in which case nothing changes.
        long id = Fiche_Projet.Nouveau(this);
        if (id != 0) AfficheProjet(id);
    }

    private void ModifieProjet()
    {
        if (_projet == 0)
        {
            Outils.Info("Aucun projet n'est affiché.");
            return;
        }
        if (Fiche_Projet.Modifie(this, _projet))
            RafraichitTout(); // le nom dans la barre, la liste des projets et leurs dates
    }

    private void SupprimeProjet()
    {
        if (_projet == 0)
        {
            Outils.Info("Aucun projet n'est affiché.");
            return;
        }
        // After a deletion the first unfinished project by name is shown, or none when no such
        // project exists.
        if (!Fiche_Projet.Supprime(_projet))
            return;
        // Le projet d'après : le premier en cours.
        object? suiv = Bdd.Valeur("SELECT FIRST 1 IDPROJET FROM PROJET WHERE COALESCE(TERMINE, 0) = 0 ORDER BY " + Bdd.Alpha("NOM"));
        AfficheProjet(Convert.ToInt64(suiv ?? 0L));
    }

    // --------------------------------------------------------------- Tous les projets
    private void ListeProjets()
    {
        using var fiche = new Fen_ProjetTableau();
        fiche.ShowDialog(this);
        // A project chosen in the table wins; otherwise a change in the table reloads the current
        // project, which AfficheProjet resets to 0 if it was deleted.
        if (fiche.ProjetAAfficher != 0)
            AfficheProjet(fiche.ProjetAAfficher);
        else if (fiche.Modifie)      // des projets ont changé dans le tableau
            AfficheProjet(_projet);  // - le projet affiché s'il existe encore, sinon aucun
    }

    // ------------------------------------------------------------------ Affichage

    /// <summary>
    /// Remplit la liste ET le diagramme à partir des tables : le calcul des dates, puis les
    /// lignes dans leur ordre, les groupes dépliés livrant leurs lignes sous eux.
    ///
    /// garderPosition : on garde le défilement de la liste.
    /// </summary>
    private void AfficheListe(bool garderPosition)
    {
        int verticalAvant = 0;
        // Read before the table is replaced, since rebinding loses the selection; it is reselected
        // at the end and also passed to the Gantt.
        long idAvantAffichage = TablesSP.Id(_liste, "IDETAPE"); // la ligne choisie, re-choisie après
        if (garderPosition)
        {
            try { verticalAvant = _liste.TableControl.VerticalScroll.Value; }
            catch (Exception) { }
        }

        bool avecProjet = _projet != 0;
        // Every project button follows avecProjet; _boutonReplier's own state is set again below.
        foreach (var bttn in _boutonsProjet) bttn.Enabled = avecProjet;

        if (!avecProjet)
        {
            // Rien d'affiché : on vide, et aucune action sur le projet.
            _planningAffiche = null;
            // The Gantt is cleared with nulls and the grid unbound, so nothing from the previous
            // project remains on screen.
            _gantt.SetDonnees(null, null, null, null, null, null, 0);
            _liste.DataSource = null;
            _finPrevue.Text = "";
            bool aucun = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET")) == 0;
            _vide.Text = aucun
                ? "Aucun projet pour l'instant." + Environment.NewLine + "Menu Projets > Nouveau projet pour commencer."
                : "Choisissez un projet dans la liste en haut, ou menu Projets.";
            _vide.Visible = true;
            return;
        }

        // Le calendrier de l'entreprise (jours ouvrés et heures générales), une fois pour l'écran.
        var cal = DonneesProjet.CalendrierEntreprise();
        _calendrierAffiche = cal;
        // ORDRELIBRE null becomes 0; only the value 1 means free order, so 0 and 2 both sort by
        // date.
        _modeOrdre = Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(ORDRELIBRE, 0) FROM PROJET WHERE IDPROJET = @P", ("@P", _projet)) ?? 0);
        _boutonOrdre.Text = _modeOrdre == 1 ? "Ordre : libre" : "Ordre : par date";
        _boutonMonte.Visible = _boutonDescend.Visible = _modeOrdre == 1;
        var groupesProjet = GroupesDuProjet();
        // The caption offers "Tout déplier" only when every group of the project is collapsed.
        _boutonReplier.Text = groupesProjet.Count > 0 && groupesProjet.All(_replies.Contains) ? "Tout déplier" : "Tout replier";
        _boutonReplier.Enabled = groupesProjet.Count > 0;                   // sans groupe il n'y a rien à replier

        // Le calcul des dates du projet.
        _planningAffiche = DonneesProjet.ChargePlanning(_projet, cal);

        // Les étapes dans leur ordre, AVEC les lignes de GROUPE.
        DataTable et = Bdd.Requete(
            "SELECT E.IDETAPE, E.IDGROUPE, E.NOM, E.TYPEETAPE, E.ORDRE, E.DUREE, E.UNITEDUREE, E.POURCENT, E.VERROUILLEE"
            + " FROM ETAPE E WHERE E.IDPROJET = @P ORDER BY E.ORDRE, E.IDETAPE",
            ("@P", _projet));
        // Les initiales des collaborateurs de chaque étape.
        Dictionary<long, string> qui = Bdd.Requete(
                "SELECT EI.IDETAPE, COALESCE(NULLIF(TRIM(I.INITIALES), ''), I.NOMPRENOM) AS INI FROM ETAPE_PERSONNE EI"
                + " JOIN PERSONNE I ON I.PECLEUNIK = EI.PECLEUNIK JOIN ETAPE E ON E.IDETAPE = EI.IDETAPE WHERE E.IDPROJET = @P ORDER BY I.NOMPRENOM",
                ("@P", _projet)).Rows.Cast<DataRow>()
            .GroupBy(r => Convert.ToInt64(r["IDETAPE"]))
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(r => Convert.ToString(r["INI"]).Trim())));

        var t = new DataTable();
        foreach (string c in new[] { "NOMAFF", "DEBUTTXT", "DUREETXT", "FINTXT", "POURCENTTXT", "QUI" })
            t.Columns.Add(c, typeof(string));
        t.Columns.Add("IDETAPE", typeof(long));
        t.Columns.Add("TYPE", typeof(int));
        t.Columns.Add("VERROU", typeof(int));
        t.Columns.Add("NIVEAU", typeof(int));
        // Rebuilt from the database on each call; PourcentGroupe, called while building rows
        // below, reads it, so this must come before the walk.
        _pourcents = et.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDETAPE"]), r => r["POURCENT"] is DBNull ? 0 : Convert.ToInt32(r["POURCENT"]));

        // Rows grouped by parent, with 0 standing for the root level. In free order each group
        // keeps the query order (ORDRE, then IDETAPE); otherwise it is sorted by computed start
        // through DebutLigne.
        var parParent = et.Rows.Cast<DataRow>().GroupBy(r => r["IDGROUPE"] is DBNull ? 0L : Convert.ToInt64(r["IDGROUPE"]))
                          .ToDictionary(g => g.Key, g => _modeOrdre == 1
                                                       ? g.ToList()
                                                       : g.OrderBy(DebutLigne).ToList());
        // Minutes in a working day, at least 1, used by TexteDuree to turn minutes into days; a
        // calendar reporting 0 still gives a usable value.
        int mj = Math.Max(1, cal.MinutesJour);
        // A step is placed at most once; the HashSet also stops the walk if group parents ever
        // point back on themselves.
        var vus = new HashSet<long>();
        // Depth-first: each row is added, then, if it is an expanded group, its children right
        // under it at niveau + 1. Children of a collapsed group are never visited, so they are
        // absent from both grid and Gantt.
        void Ligne(long parent, int niveau)
        {
            if (!parParent.TryGetValue(parent, out var filles))
                return;
            foreach (DataRow l in filles)
            {
                long id = Convert.ToInt64(l["IDETAPE"]);
                if (!vus.Add(id))
                    continue; // déjà placée
                var type = (TypeEtape)Convert.ToInt32(l["TYPEETAPE"]);
                string nom = Convert.ToString(l["NOM"]).Trim();
                // Four spaces per level: a step two groups deep is prefixed with 8 spaces before
                // its own two.
                string indent = new string(' ', niveau * 4);
                string debutTxt = "", dureeTxt = "", finTxt = "", pctTxt = "";
                if (type == TypeEtape.Groupe)
                {
                    var g = _planningAffiche.DatesGroupe(id);
                    if (g.HasValue)
                    {
                        debutTxt = g.Value.Debut.ToString("dd/MM HH:mm");
                        finTxt = g.Value.Fin.ToString("dd/MM HH:mm");
                        // Group duration counts only working minutes between the group's start and
                        // end according to the company calendar.
                        dureeTxt = DonneesProjet.TexteDuree(cal.MinutesEntre(g.Value.Debut, g.Value.Fin), 0, mj);
                        pctTxt = PourcentGroupe(id) + " %";
                    }
                    nom = indent + (_replies.Contains(id) ? "▸ " : "▾ ") + nom;
                }
                else
                {
                    Etape e = _planningAffiche[id];
                    debutTxt = e.Debut.ToString("dd/MM HH:mm");
                    if (type == TypeEtape.Etape)
                    {
                        // Steps show duration in their own unit (UNITEDUREE, 0 when null); key
                        // dates show only a start, leaving duration, end and percent empty.
                        dureeTxt = DonneesProjet.TexteDuree(e.DureeMinutes, Convert.ToInt32(l["UNITEDUREE"] is DBNull ? 0 : l["UNITEDUREE"]), mj);
                        finTxt = _planningAffiche.Fin(id).ToString("dd/MM HH:mm");
                        pctTxt = Convert.ToInt32(l["POURCENT"] is DBNull ? 0 : l["POURCENT"]) + " %";
                    }
                    nom = indent + "  " + nom + (type == TypeEtape.DateCle ? "  ⚑" : "") + (e.Verrouillee ? "  🔒" : "");
                }
                // The visible columns come first, then the hidden IDETAPE, TYPE, VERROU and NIVEAU
                // used by the menu, printing and styles.
                t.Rows.Add(nom, debutTxt, dureeTxt, finTxt, pctTxt, qui.TryGetValue(id, out string? q) ? q : "", id, (int)type,
                           l["VERROUILLEE"] is DBNull ? 0 : Convert.ToInt32(l["VERROUILLEE"]), niveau);
                // Un groupe déplié livre ses filles juste sous lui, et seulement là.
                if (type == TypeEtape.Groupe && !_replies.Contains(id))
                    Ligne(id, niveau + 1);
            }
        }
        Ligne(0, 0);
        // The message text is set even when hidden, so the empty-state label already holds the
        // project message if rows later disappear.
        _vide.Visible = t.Rows.Count == 0;
        _vide.Text = "Ce projet n'a pas encore d'étape." + Environment.NewLine + "Bouton « + Étape » pour commencer.";
        _liste.DataSource = t;

        Dictionary<long, string> noms = et.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDETAPE"]), r => Convert.ToString(r["NOM"]).Trim());
        Dictionary<long, int> pct = et.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt64(r["IDETAPE"]),
                                   r => r["POURCENT"] is DBNull ? 0 : Convert.ToInt32(r["POURCENT"]));
        // One Gantt row per grid row, in the same order, which is what lets RectangleLigne match
        // them by index.
        var lignesG = t.Rows.Cast<DataRow>().Select(r =>
        {
            long id = Convert.ToInt64(r["IDETAPE"]);
            var type = (TypeEtape)Convert.ToInt32(r["TYPE"]);
            int p = type == TypeEtape.Groupe ? PourcentGroupe(id) : pct.GetValueOrDefault(id);
            return new LigneGantt(id, type, noms.GetValueOrDefault(id, ""), Convert.ToString(r["QUI"]), p);
        }).ToList();
        var (ids, textes) = Conflits(); // qui est pris par ailleurs
        _tableListe = t;                // la liste affichée, pour l'impression
        _conflitsAffiches = ids;
        var enRouge = new HashSet<long>();
        // Only broken links touching a locked step are marked red.
        foreach (Enchainement l in _planningAffiche.EnchainementsNonRespectes().Where(x =>
                     _planningAffiche[x.Avant].Verrouillee || _planningAffiche[x.Apres].Verrouillee))
        {
            enRouge.Add(l.Avant);
            enRouge.Add(l.Apres); // liens non respectés à surligner en rouge
        }
        // Without M_GANTT the Gantt is read-only; Deplace and the link handlers also check the
        // right again.
        _gantt.PeutModifier = Droits.VerifGroupware("M_GANTT", 0); // déplacer une barre et enchaîner : M_GANTT
        _gantt.SetDonnees(_planningAffiche, cal, lignesG, ids, textes, enRouge, idAvantAffichage);

        // The displayed end is the latest end among steps and key dates, groups excluded,
        // formatted in French.
        var fins = _planningAffiche.Etapes.Where(e => e.Type != TypeEtape.Groupe).Select(e => _planningAffiche.Fin(e.Id)).ToList();
        _finPrevue.Text = fins.Count == 0 ? "" : "Fin prévue : " + fins.Max().ToString("ddd dd/MM/yyyy à HH:mm", Fr);
        if (idAvantAffichage != 0)
            TablesSP.Selectionne(_liste, "IDETAPE", idAvantAffichage);
        if (verticalAvant > 0)
            try { _liste.TableControl.VerticalScroll.Value = Math.Min(verticalAvant, _liste.TableControl.VerticalScroll.Maximum); }
            catch (Exception) { }
        // L'écran est à jour : le suivi des modifications repart de là.
        _compteurModifs = Bdd.CompteurModifications();
    }

    /// <summary>% d'un GROUPE : les minutes faites sur les minutes des étapes qu'il contient, sous-groupes compris.</summary>
    private int PourcentGroupe(long idGroupe)
    {
        decimal total = 0, fait = 0;
        void Somme(long g)
        {
            foreach (Etape e in _planningAffiche.Etapes.Where(x => x.Groupe == g))
            {
                if (e.Type == TypeEtape.Groupe)
                    Somme(e.Id); // sous-groupes
                else if (e.Type == TypeEtape.Etape)
                {
                    total += e.DureeMinutes;
                    fait += e.DureeMinutes * (_pourcents.TryGetValue(e.Id, out int p) ? p : 0);
                }
            }
        }
        Somme(idGroupe);
        // Math.Round on decimal rounds halves to the nearest even integer, so 62.5 gives 62.
        return total == 0 ? 0 : (int)Math.Round(fait / total);
    }

    /// <summary>Les groupes en gras, dans leur couleur.</summary>
    private void StyleLigne(object? sender, QueryCellStyleEventArgs e)
    {
        DataRowView? v = e.DataRow?.RowData as DataRowView;
        if (v is null)
            return;
        if (Convert.ToInt32(v["TYPE"]) == (int)TypeEtape.Groupe)
        {
            e.Style.Font.Bold = true;
            e.Style.TextColor = TexteGroupe;
        }
    }

    /// <summary>Replie un groupe déplié, ou l'inverse.</summary>
    private void Replie(long idGroupe)
    {
        // Remove returns false when the group was expanded, in which case it is added instead: one
        // call flips the state.
        if (!_replies.Remove(idGroupe))
            _replies.Add(idGroupe);
        AfficheListe(true);
    }

    /// <summary>
    /// TYPEETAPE = 1 is the group type in the database; it matches the TypeEtape.Groupe value
    /// compared elsewhere.
    /// </summary>
    private List<long> GroupesDuProjet()
        => Bdd.Requete("SELECT IDETAPE FROM ETAPE WHERE IDPROJET = @P AND TYPEETAPE = 1", ("@P", _projet)).Rows.Cast<DataRow>()
              .Select(r => Convert.ToInt64(r["IDETAPE"])).ToList();

    /// <summary>Tout replier ; si tout est déjà replié, tout déplier.</summary>
    private void ReplieTout()
    {
        List<long> groupes = GroupesDuProjet();
        if (groupes.Count == 0)
            return;
        // If every group is already collapsed, all open; otherwise all close. The scroll position
        // is reset because most rows change.
        if (groupes.All(_replies.Contains))
            _replies.Clear();
        else
            foreach (long g in groupes)
                _replies.Add(g);
        AfficheListe(false);
    }

    private DataRowView? LigneChoisie => _liste.SelectedItem as DataRowView;

    /// <summary>Début calculé d'une ligne, pour l'ordre par date ; les groupes vides en dernier.</summary>
    private DateTime DebutLigne(DataRow r)
    {
        long id = Convert.ToInt64(r["IDETAPE"]);
        if (_planningAffiche is null)
            return DateTime.MaxValue;
        if (Convert.ToInt32(r["TYPEETAPE"]) != (int)TypeEtape.Groupe)
            return _planningAffiche[id].Debut;
        var g = _planningAffiche.DatesGroupe(id);
        return g.HasValue ? g.Value.Debut : DateTime.MaxValue;
    }

    /// <summary>Passe de l'ordre par date à l'ordre libre, ou l'inverse.</summary>
    private void BasculeOrdre()
    {
        if (_projet == 0 || !Droits.Autorise("M_GANTT"))
            return;
        int nouveau = _modeOrdre == 1 ? 2 : 1;
        if (_modeOrdre == 0)
            EcritOrdreParDate(); // l'ordre libre part de l'ordre par date
        Bdd.Execute("UPDATE PROJET SET ORDRELIBRE = @O WHERE IDPROJET = @P", ("@O", nouveau), ("@P", _projet));
        // The selected step is kept across the rebuild and reselected, since rows may move.
        long id = LigneChoisie is DataRowView v ? Convert.ToInt64(v["IDETAPE"]) : 0;
        AfficheListe(true);
        if (id != 0)
            TablesSP.Selectionne(_liste, "IDETAPE", id);
    }

    /// <summary>
    /// Writes ORDRE as ranks 1, 2, 3… within each parent, following computed start dates, so the
    /// free order starts from what date order showed.
    /// </summary>
    private void EcritOrdreParDate()
    {
        EcritOrdre(Bdd.Requete("SELECT IDETAPE, IDGROUPE, TYPEETAPE FROM ETAPE WHERE IDPROJET = @P ORDER BY ORDRE, IDETAPE", ("@P", _projet))
            .Rows.Cast<DataRow>()
            .GroupBy(r => r["IDGROUPE"] is DBNull ? 0L : Convert.ToInt64(r["IDGROUPE"]))
            .SelectMany(g => g.OrderBy(DebutLigne).Select((r, i) => (Convert.ToInt64(r["IDETAPE"]), i + 1)))
            .ToList());
    }

    /// <summary>
    /// All updates run in one transaction: any failure rolls back every rank and rethrows, so ranks
    /// are never half-written.
    /// </summary>
    private static void EcritOrdre(IEnumerable<(long id, int ordre)> ordre)
    {
        Bdd.TransactionDebut();
        try
        {
            foreach (var (id, rang) in ordre)
                Bdd.Execute("UPDATE ETAPE SET ORDRE = @O WHERE IDETAPE = @I", ("@O", rang), ("@I", id));
            Bdd.TransactionFin();
        }
        catch
        {
            Bdd.TransactionAnnule();
            throw;
        }
    }

    /// <summary>Les lignes du même groupe qu'une étape, dans leur ordre.</summary>
    private List<long> Freres(long id)
    {
        object? groupe = Bdd.Valeur("SELECT IDGROUPE FROM ETAPE WHERE IDETAPE = @I", ("@I", id));
        DataTable t = groupe is null || groupe is DBNull
            ? Bdd.Requete("SELECT IDETAPE FROM ETAPE WHERE IDPROJET = @P AND IDGROUPE IS NULL ORDER BY ORDRE, IDETAPE", ("@P", _projet))
            : Bdd.Requete("SELECT IDETAPE FROM ETAPE WHERE IDPROJET = @P AND IDGROUPE = @G ORDER BY ORDRE, IDETAPE",
                          ("@P", _projet), ("@G", Convert.ToInt64(groupe)));
        return t.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IDETAPE"])).ToList();
    }

    /// <summary>
    /// Swaps the selected row with its neighbour and renumbers the whole sibling list. Example:
    /// siblings 10, 11, 12, step 11 moved up (sens -1) becomes 11, 10, 12 with ranks 1, 2, 3. At
    /// either end of the list nothing happens.
    /// </summary>
    private void DeplaceLigne(int sens)
    {
        if (_modeOrdre != 1)
            return;
        DataRowView? v = LigneChoisie;
        if (v is null)
        {
            Outils.Info("Choisissez d'abord la ligne à déplacer.");
            return;
        }
        if (!Droits.Autorise("M_GANTT")) return;
        long id = Convert.ToInt64(v["IDETAPE"]);
        List<long> freres = Freres(id);
        int i = freres.IndexOf(id);
        int autre = i + sens;
        if (i < 0 || autre < 0 || autre >= freres.Count)
            return;
        (freres[i], freres[autre]) = (freres[autre], freres[i]);
        EcritOrdre(freres.Select((x, k) => (x, k + 1)));
        AfficheListe(true);
        TablesSP.Selectionne(_liste, "IDETAPE", id);       // on suit la ligne déplacée
    }

    /// <summary>
    /// Moves the new row just after the chosen one. Example: siblings 5, 6, 7, 9 with new 9 under
    /// chosen 6 give 5, 6, 9, 7.
    /// </summary>
    private void PlaceSous(long nouvelle, long choisie)
    {
        // Nouvelle ligne : en ordre libre, elle prend sa place SOUS la ligne choisie, dans le
        // même groupe. En ordre par date, le rang vient des dates.
        if (_modeOrdre != 1 || choisie == 0 || nouvelle == 0)
            return;
        List<long> freres = Freres(nouvelle);
        // When the chosen row is in another group, the new row keeps the position given by its own
        // dialog.
        if (!freres.Contains(choisie))
            return;
        freres.Remove(nouvelle);
        freres.Insert(freres.IndexOf(choisie) + 1, nouvelle);
        EcritOrdre(freres.Select((x, k) => (x, k + 1)));
    }

    private void NouvelleLigne(TypeEtape type)
    {
        if (_projet == 0)
        {
            Outils.Info("Créez ou choisissez d'abord un projet.");
            return;
        }
        if (!Droits.Autorise("CM_PROJET")) return;
        long? groupe = null;
        DataRowView? v = LigneChoisie;
        // With a row selected, a selected group receives the new row; otherwise the new row joins
        // the selected row's group, or the root when it has none.
        if (v is not null)
        {
            long id = Convert.ToInt64(v["IDETAPE"]);
            // Sélection sur un GROUPE : la nouvelle ligne s'y range ; sinon dans le groupe de la ligne choisie.
            groupe = Convert.ToInt32(v["TYPE"]) == (int)TypeEtape.Groupe
                ? id
                : _planningAffiche?[id].Groupe;
        }
        // The demo limit applies to steps and key dates but not to groups.
        if (type != TypeEtape.Groupe && LimitesDemo.RefuseEtape()) return;
        // Captured before the dialog, because the dialog may change the grid selection.
        long idSousCurseur = LigneChoisie is null ? 0 : Convert.ToInt64(LigneChoisie["IDETAPE"]); // la ligne choisie avant la fiche
        using var fiche = new Fiche_Etape(_projet, 0, type, groupe);
        if (fiche.ShowDialog(this) != DialogResult.OK)
            return;
        PlaceSous(fiche.IdEtape, idSousCurseur);    // rangée sous la ligne choisie, dans son groupe
        AfficheListe(true);
        TablesSP.Selectionne(_liste, "IDETAPE", fiche.IdEtape);
    }

    private void ModifieLigne()
    {
        DataRowView? v = LigneChoisie;
        if (v is null)
            return;
        using var fiche = new Fiche_Etape(_projet, Convert.ToInt64(v["IDETAPE"]));
        if (fiche.ShowDialog(this) == DialogResult.OK)
            AfficheListe(true);
    }

    /// <summary>Verrouiller / déverrouiller l'étape : ses dates ne bougent plus lors du recalcul.</summary>
    private void BasculeVerrou()
    {
        DataRowView? v = LigneChoisie;
        if (v is null || !Droits.Autorise("V_ETAPE")) return;
        // Toggles between 0 and 1 from the value shown in the grid, so a change made elsewhere
        // since the last refresh is overwritten.
        int nouveau = Convert.ToInt32(v["VERROU"]) == 1 ? 0 : 1;
        Bdd.Execute("UPDATE ETAPE SET VERROUILLEE = @V WHERE IDETAPE = @I",
                    ("@V", nouveau), ("@I", Convert.ToInt64(v["IDETAPE"])));
        AfficheListe(true);
    }

    private void SupprimeLigne()
    {
        DataRowView? v = LigneChoisie;
        if (v is null || !Droits.Autorise("S_PROJET")) return;
        long id = Convert.ToInt64(v["IDETAPE"]);
        string nom = Convert.ToString(Bdd.Valeur("SELECT NOM FROM ETAPE WHERE IDETAPE = @I", ("@I", id)) ?? "").Trim();
        string message;
        if (Convert.ToInt32(v["TYPE"]) == (int)TypeEtape.Groupe)
        {
            // Counts every step nested at any depth under the group, through DansGroupe, for the
            // confirmation text.
            int contenues = _planningAffiche.Etapes.Count(e => DansGroupe(e, id));
            message = "Supprimer le groupe « " + nom + " »" + (contenues > 0 ? " et les " + contenues + " ligne(s) qu'il contient" : "") + " ?";
        }
        else
        {
            message = "Supprimer « " + nom + " » ?" + Environment.NewLine + Environment.NewLine
                + "Ses enchaînements sont supprimés aussi ; ses documents restent sur le projet.";
        }
        if (!Outils.OuiNon(message))
            return;
        // Only the selected row is deleted here; what happens to its links and children is left to
        // the database.
        Bdd.Execute("DELETE FROM ETAPE WHERE IDETAPE = @I", ("@I", id));
        AfficheListe(true);
    }

    /// <summary>
    /// Walks up the parent chain from e until it reaches groupe (true) or the top level (false).
    /// </summary>
    private bool DansGroupe(Etape e, long groupe)
    {
        var g = e.Groupe;
        while (g is not null)
        {
            if (g == groupe)
                return true;
            g = _planningAffiche[g.Value].Groupe;
        }
        return false;
    }

    /// <summary>
    /// Le rectangle d'une ligne de la liste RAMENÉ dans le diagramme. Vide si la ligne n'est pas
    /// visible À L'ÉCRAN.
    /// </summary>
    private Rectangle RectangleLigne(int i)
    {
        try
        {
            var grid = _liste.TableControl;
            // i is a position in the bound data; the resolver turns it into a grid row index,
            // which accounts for the header row.
            int ligne = DataGridIndexResolver.ResolveToRowIndex(grid, i);
            if (!grid.ScrollRows.IsLineVisible(ligne))
                return Rectangle.Empty;
            Rectangle r = grid.GetRowRectangle(ligne, true);
            if (r.Height <= 0)
                return Rectangle.Empty; // la liste annonce des lignes qu'elle ne tient plus
            Rectangle ecran = grid.RectangleToScreen(r);
            Rectangle dansGantt = _gantt.RectangleToClient(ecran);
            return dansGantt.Bottom <= _gantt.HauteurEntete ? Rectangle.Empty : new Rectangle(0, dansGantt.Top, _gantt.Width, dansGantt.Height);
        }
        catch (Exception) { return Rectangle.Empty; }
    }

    /// <summary>Zoom : applique et marque le bouton choisi.</summary>
    private void ChoisitZoom(ZoomGantt z)
    {
        _gantt.Zoom = z;
        MarqueZoom();
        SauveEcran(); // le zoom est mémorisé
    }

    /// <summary>
    /// Marks the zoom button matching the Gantt's current zoom as primary and repaints each one,
    /// since the property change alone does not redraw it.
    /// </summary>
    private void MarqueZoom()
    {
        // Le bouton du zoom courant en principal.
        foreach (var (z, bttn) in _boutonsZoom)
        {
            bttn.Principal = z == _gantt.Zoom;
            bttn.Invalidate();
        }
    }

    // ------------------------------------------------------------------ Conflits entre projets
    /// <summary>Conflits entre le projet affiché et les autres qui ont besoin des mêmes personnes.</summary>
    private (HashSet<long> ids, Dictionary<long, string> textes) Conflits()
    {
        var ids = new HashSet<long>();
        var textes = new Dictionary<long, string>(); // pour l'infobulle de la barre prise

        // Selon le paramètre du dossier : avec les autres projets, ou le projet affiché seul.
        List<Planning> plannings = DonneesProjet.ConflitsEntreProjets()
            ? DonneesProjet.ChargePlannings(_calendrierAffiche).Where(p => p.Projet != _projet)
                           .Append(_planningAffiche!).ToList()
            : new List<Planning> { _planningAffiche! };
        var details = CalculProjet.Planning.Conflits(plannings.SelectMany(p => p.Occupations()));
        if (details.Count == 0)
            return (ids, textes);

        var nomsQui = Bdd.Requete("SELECT PECLEUNIK, NOMPRENOM FROM PERSONNE").Rows.Cast<DataRow>()
                         .ToDictionary(r => Convert.ToInt64(r["PECLEUNIK"]), r => Convert.ToString(r["NOMPRENOM"]).Trim());
        var nomsProjets = Bdd.Requete("SELECT IDPROJET, NOM FROM PROJET").Rows.Cast<DataRow>()
                             .ToDictionary(r => Convert.ToInt64(r["IDPROJET"]), r => Convert.ToString(r["NOM"]).Trim());
        var nomsEtapes = Bdd.Requete("SELECT IDETAPE, NOM FROM ETAPE").Rows.Cast<DataRow>()
                            .ToDictionary(r => Convert.ToInt64(r["IDETAPE"]), r => Convert.ToString(r["NOM"]).Trim());

        // Each clash is recorded from both sides, so a clash between two steps of the displayed
        // project marks both.
        foreach (var (moi, autre) in details)
        {
            MarqueConflit(moi, autre);
            MarqueConflit(autre, moi);
        }

        void MarqueConflit(CalculProjet.Occupation moi, CalculProjet.Occupation autre)
        {
            // Occupations from other projects are used for comparison but never marked.
            if (moi.Projet != _projet) return; // on ne marque que les barres du projet AFFICHÉ
            ids.Add(moi.Etape);
            string autreCause = autre.Projet == _projet
                ? "« " + nomsEtapes.GetValueOrDefault(autre.Etape, "") + " »"
                : nomsProjets.GetValueOrDefault(autre.Projet, "autre projet");
            string texte = nomsQui.GetValueOrDefault(moi.Intervenant, "Collaborateur") + " déjà pris le "
                           + autre.Debut.ToString("dd/MM", Fr) + " (" + autreCause + ")";
            // A step clashing several times accumulates one line per clash in its tooltip.
            textes[moi.Etape] = textes.TryGetValue(moi.Etape, out string? avant) ? avant + Environment.NewLine + texte : texte;
        }
        return (ids, textes);
    }

    /// <summary>Nom d'une étape, pour les boîtes de dialogue.</summary>
    private string NomEtape(long id)
        => Convert.ToString(Bdd.Valeur("SELECT NOM FROM ETAPE WHERE IDETAPE = @I", ("@I", id)) ?? "").Trim();

    /// <summary>Déplacée sur le diagramme : la date choisie et les heures de travail.</summary>
    private void Deplace(long id, DateTime debut, int duree)
    {
        if (_planningAffiche is null || !Droits.Autorise("M_GANTT"))
        {
            AfficheListe(true);     // la barre revient à sa place
            return;
        }
        var pl = _planningAffiche;

        List<long> apres = pl.EnchaineesApres(id);
        List<long> pendant = pl.DemarraientPendant(id);
        var choixApres = new List<long>();
        var choixPendant = new List<long>();
        // When chained or overlapping steps exist, the user picks which ones follow; cancelling
        // the dialog restores the previous display.
        if (apres.Count + pendant.Count > 0)
        {
            using var fiche = new Fen_DeplacerAussi(NomEtape(id),
                apres.Select(x => (x, NomEtape(x))).ToList(),
                pendant.Select(x => (x, NomEtape(x))).ToList());
            if (fiche.ShowDialog(this) != DialogResult.OK)
            {
                AfficheListe(true);     // on revient à la place calculée
                return;
            }
            choixApres = fiche.EnchaineesCochees;
            choixPendant = fiche.PendantCochees;
        }

        // A key date keeps zero duration whatever the drag reported; the planning returns the
        // changed steps, which are then written in one call.
        var modifies = pl.Deplace(id, debut, pl[id].Type == TypeEtape.DateCle ? 0 : duree,
                                  choixApres, choixPendant, true);
        DonneesProjet.Enregistre(modifies);
        AfficheListe(true);
    }

    /// <summary>L'étape repart au plus tôt après ses enchaînements, sauf si elle est verrouillée.</summary>
    private void PlaceApres(long apres, bool memeSiPlusTard)
    {
        var pl = DonneesProjet.ChargePlanning(_projet, _calendrierAffiche);
        Etape e = pl[apres];
        if (e.Verrouillee)
            return;
        DateTime? au_plus_tot = pl.DebutAuPlusTot(apres);
        // Nothing moves when there is no earliest start or the step is already there. With
        // memeSiPlusTard false, a step already later than required also stays, so only steps that
        // start too early are pulled.
        if (au_plus_tot is null || au_plus_tot.Value == e.Debut || (!memeSiPlusTard && e.Debut >= au_plus_tot.Value))
            return;
        // The step keeps its duration and drags its chained successors along, without the
        // overlapping choice offered in Deplace.
        DonneesProjet.Enregistre(pl.Deplace(apres, au_plus_tot.Value, e.DureeMinutes, pl.EnchaineesApres(apres), null, false));
    }

    private void AjouteLien(long avant, long apres)
    {
        if (_planningAffiche is null || !Droits.Autorise("M_GANTT"))
            return;
        var pl = _planningAffiche;
        // Lien déjà là : rien à faire.
        if (pl.Enchainements.Any(l => l.Avant == avant && l.Apres == apres))
            return;
        // A link that would make a cycle is refused before any database write.
        if (pl.CreeraitBoucle(avant, apres))
        {
            Outils.Info("Impossible : « " + NomEtape(apres) + " » ne peut pas attendre « " + NomEtape(avant) + " », cela ferait une boucle.");
            return;
        }
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, 0)", ("@A", avant), ("@B", apres));
        // An added link can only push the successor later, never pull it earlier.
        PlaceApres(apres, false);             // on ne redresse pas une étape déjà calée plus tard
        AfficheListe(true);
    }

    /// <summary>Confirme la suppression d'un enchaînement tracé sur le Gantt.</summary>
    private void SupprimeLien(Enchainement l)
    {
        if (!Droits.Autorise("M_GANTT"))
            return;
        if (!Outils.OuiNon("Supprimer l'enchaînement : « " + NomEtape(l.Apres) + " » démarre après « " + NomEtape(l.Avant) + " » ?"))
            return;
        Bdd.Execute("DELETE FROM ENCHAINEMENT WHERE IDAVANT = @A AND IDAPRES = @B", ("@A", l.Avant), ("@B", l.Apres));
        AfficheListe(true);
    }

    /// <summary>Décalage d'un enchaînement.</summary>
    private void ModifieLien(Enchainement l)
    {
        if (!Droits.Autorise("M_GANTT"))
            return;
        var avant = new List<(long, string)> { (l.Avant, NomEtape(l.Avant)) };
        using var fiche = new Popup_Enchainement(avant, l.Avant, l.DecalageMinutes,
                                                 Math.Max(1, _calendrierAffiche?.MinutesJour ?? 480));
        // A cancelled dialog or an unchanged lag writes nothing.
        if (fiche.ShowDialog(this) != DialogResult.OK || fiche.Decalage == l.DecalageMinutes)
            return;
        Bdd.Execute("UPDATE ENCHAINEMENT SET DECALAGE = @D WHERE IDAVANT = @A AND IDAPRES = @B",
                    ("@D", fiche.Decalage), ("@A", l.Avant), ("@B", l.Apres));
        // A changed lag may move the step earlier as well as later, hence memeSiPlusTard true.
        PlaceApres(l.Apres, true);
        AfficheListe(true);
    }

    /// <summary>L'étape SÉLECTIONNÉE attend une autre étape.</summary>
    private void EnchaineChoisie()
    {
        DataRowView? v = LigneChoisie;
        if (v is null || _planningAffiche is null)
        {
            Outils.Info("Choisissez d'abord l'étape qui doit attendre.");
            return;
        }
        if (Convert.ToInt32(v["TYPE"]) == (int)TypeEtape.Groupe)
        {
            Outils.Info("Un groupe ne s'enchaîne pas : choisissez une étape.");
            return;
        }
        if (!Droits.Autorise("M_GANTT"))
            return;
        long moi = Convert.ToInt64(v["IDETAPE"]);
        // Candidates are non-group steps, not itself, not already linked to it, and not creating a
        // cycle; they are offered in order of start.
        var avant = _planningAffiche.Etapes
            .Where(e => e.Type != TypeEtape.Groupe && e.Id != moi && !_planningAffiche.CreeraitBoucle(e.Id, moi)
                        && !_planningAffiche.Enchainements.Any(l => l.Avant == e.Id && l.Apres == moi))
            .OrderBy(e => e.Debut).Select(e => (e.Id, NomEtape(e.Id))).ToList();
        if (avant.Count == 0)
        {
            Outils.Info("Aucune autre étape ne peut être attendue par celle-ci.");
            return;
        }
        using var fiche = new Popup_Enchainement(avant, 0, 0, Math.Max(1, _calendrierAffiche?.MinutesJour ?? 480));
        if (fiche.ShowDialog(this) != DialogResult.OK)
            return;
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES, DECALAGE) VALUES (@A, @B, @D)",
                    ("@A", fiche.Avant), ("@B", moi), ("@D", fiche.Decalage));
        PlaceApres(moi, false);
        AfficheListe(true);
    }

    // ------------------------------------------------------------------ Connexion
    private void ChangeUtilisateur()
    {
        // The login dialog is disposed before the refresh; in client/server mode the station is
        // recorded again for the licence count under the new user.
        using (var fiche = new Fen_Login(true))
        {
            if (fiche.ShowDialog(this) != DialogResult.OK)
                return;
        }
        if (Globales.ModeFonctionnement == "CS")
            Licence.NotePoste();
        AfficheBienvenue();
        RafraichitTout();
    }

    /// <summary>L'écran mémorisé dans ECRAN.INI : projet, zoom, début du diagramme, ligne et défilement.</summary>
    private void InitialiseEcran()
    {
        long id = (long)Outils.Val(Outils.IniLit("ECRAN", "PROJET", "0", FichierEcran));
        if (id == 0 || Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET WHERE IDPROJET = @P", ("@P", id))) == 0)
        {
            // Projet jamais choisi ou disparu : le premier projet en cours.
            object? premier = Bdd.Valeur("SELECT FIRST 1 IDPROJET FROM PROJET WHERE COALESCE(TERMINE, 0) = 0 ORDER BY " + Bdd.Alpha("NOM"));
            id = Convert.ToInt64(premier ?? 0L);
        }
        _projet = id;
        // The zoom is set before AfficheListe, whose SetDonnees places the first visible window
        // according to the zoom; the saved view start then overrides that window.
        if (Enum.TryParse(Outils.IniLit("ECRAN", "ZOOM", "", FichierEcran), out ZoomGantt z))
            _gantt.Zoom = z; // avant la liste : SetDonnees y pose la première fenêtre
        MarqueZoom();

        RemplitProjets();
        AfficheListe(false);
        if (DateTime.TryParseExact(Outils.IniLit("ECRAN", "GANTT", "", FichierEcran), "yyyyMMddHHmm",
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime vu))
            _gantt.DebutVisible = vu;
        long ligne = (long)Outils.Val(Outils.IniLit("ECRAN", "LIGNE", "0", FichierEcran));
        int vertical = (int)Outils.Val(Outils.IniLit("ECRAN", "HAUT", "0", FichierEcran));
        if (ligne != 0)
            TablesSP.Selectionne(_liste, "IDETAPE", ligne);
        if (vertical > 0)
            BeginInvoke(new Action(() =>
            {
                try { _liste.TableControl.VerticalScroll.Value = Math.Min(vertical, _liste.TableControl.VerticalScroll.Maximum); }
                catch (Exception) { }
            }));
        // Suivi des modifications faites sur d'autres postes.
        DemarreSuiviModifications();
    }

    /// <summary>Mémorise l'écran dans ECRAN.INI.</summary>
    private void SauveEcran()
    {
        // Returns when there is no folder or when called before the grid exists.
        if (Globales.RepDossier == "" || _liste is null)
            return; // sortie avant initialisation : rien à mémoriser
        int vertical = 0;
        try { vertical = _liste.TableControl.VerticalScroll.Value; }
        catch (Exception) { }
        Outils.IniEcrit("ECRAN", "PROJET", _projet.ToString(), FichierEcran);
        Outils.IniEcrit("ECRAN", "LIGNE", TablesSP.Id(_liste, "IDETAPE").ToString(), FichierEcran);
        Outils.IniEcrit("ECRAN", "HAUT", vertical.ToString(), FichierEcran);
        if (_gantt is not null)  // sortie avant la construction du Gantt : rien à mémoriser
        {
            Outils.IniEcrit("ECRAN", "ZOOM", _gantt.Zoom.ToString(), FichierEcran);
            // The view start is written as yyyyMMddHHmm in invariant culture, the same format
            // InitialiseEcran parses.
            Outils.IniEcrit("ECRAN", "GANTT", _gantt.DebutVisible.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture), FichierEcran);
        }
    }

    /// <summary>
    /// Used after changes that may affect more than the step list: a vanished project becomes 0
    /// before the combo and the grid are rebuilt.
    /// </summary>
    private void RafraichitTout()
    {
        if (_projet != 0 && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PROJET WHERE IDPROJET = @P", ("@P", _projet))) == 0)
            _projet = 0; // le projet affiché a peut-être disparu
        RemplitProjets();
        AfficheListe(true);
    }

    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    private static readonly Color TexteGroupe = Color.FromArgb(29, 35, 48);
    private System.Windows.Forms.Timer? _minuteurModifs;
    private long _compteurModifs = -1;

    /// <summary>
    /// Enregistre le paramètre du dossier : vérifier ou non les conflits entre projets.
    /// </summary>
    private static void EcritConflitsProjets(bool oui)
    {
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")) == 0)
            Bdd.Execute("INSERT INTO PARAMDOSSIER (CONFLITSPROJETS) VALUES (@V)", ("@V", oui ? 1 : 0));
        else
            Bdd.Execute("UPDATE PARAMDOSSIER SET CONFLITSPROJETS = @V", ("@V", oui ? 1 : 0));
    }

    /// <summary>
    /// Polls every three seconds; a counter different from the one saved by the last AfficheListe
    /// means another station changed data, and the screen is rebuilt. A second call only resets the
    /// counter.
    /// </summary>
    private void DemarreSuiviModifications()
    {
        _compteurModifs = Bdd.CompteurModifications();
        if (_minuteurModifs is not null)
            return;
        _minuteurModifs = new System.Windows.Forms.Timer { Interval = 3000 };
        _minuteurModifs.Tick += (s, e) =>
        {
            // No refresh while the combo is being refilled, while the window is hidden or
            // minimised, or while any other form is visible.
            if (_remplit || !Visible || WindowState == FormWindowState.Minimized)
                return;
            // Jamais par-dessus une fenêtre modale ou un menu contextuel : les reconstruire perdrait
            // les sélections, le défilement et le zoom choisis par l'utilisateur à l'instant.
            if (Application.OpenForms.Cast<Form>().Any(f => f != this && f.Visible))
                return;
            if (Control.MouseButtons != MouseButtons.None || MenuOuvert())
                return;
            long compteur = Bdd.CompteurModifications();
            // A negative counter means it could not be read, and is ignored.
            if (compteur < 0 || compteur == _compteurModifs)
                return;
            // Stopped during the rebuild so a slow refresh cannot run twice; if it fails, the
            // counter is saved anyway so the same change is not retried.
            _minuteurModifs.Stop();
            try { RafraichitTout(); }
            catch (Exception) { _compteurModifs = compteur; } // on n'insiste pas : au prochain changement
            finally { _minuteurModifs.Start(); }
        };
        _minuteurModifs.Start();
    }

    /// <summary>Un menu déroulant est ouvert : la relecture serait coupée par son Click.</summary>
    private bool MenuOuvert()
        => Application.OpenForms.Count > 0 && (MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Any(m => m.DropDown.Visible) || _liste.ContextMenuStrip!.Visible);
}
