/*
 * Edits one PERSONNE row through a form with three tabs: contact details, project settings
 * (resource flag, initials, colour, group, own working hours) and a free comment. The constructor
 * builds every control and fills the groupware and group lists before any value is set on them.
 * Creation prepares a new record, Lit loads an existing row into the controls, and Valide checks
 * the rules and writes the row and its hours in one transaction. Several checks keep at least one
 * non-resource person without a groupware, the state the labels call "Superviseur", so someone can
 * still open the software.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using CalculProjet;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

// Fiche personne.
// Onglets : Coordonnées / Projets / Commentaire.
public class Fiche_Personne : FicheSimple
{
    /// <summary>
    /// The order matters: combo index i is stored as CIVILITE i+1, so Monsieur is saved as 3, and
    /// Lit maps 1 to 3 back to indexes 0 to 2.
    /// </summary>
    private static readonly string[] Civilites = { "Madame", "Mademoiselle", "Monsieur" };

    private readonly ComboBox Combo_Civilite;
    private readonly ChampSaisie SAI_NOMPRENOM;
    private readonly ChampSaisie EMail, Adresse, CodePostal, Ville, Pays, Telephone1, Telephone2, Mobile, Commentaire;
    private readonly ChampCombo Combo_Groupware, Combo_Groupe;
    private readonly OngletTelralor ONG_Onglet1;
    private readonly CheckBox Ressource;
    private readonly CheckBox HorairesPropres;
    private readonly ChampSaisie Initiales;
    private readonly ChoixCouleur Couleur;
    private readonly Label LibDroits;
    private readonly GrilleHoraires Grille = new GrilleHoraires();
    /// <summary>
    /// _initialesSaisies stops name edits from overwriting initials the user typed. _etaitRessource
    /// keeps the resource flag as loaded, so Valide can tell when a resource is turning into a
    /// user.
    /// </summary>
    private bool _initialesSaisies, _etaitRessource;
    // Coordonnées absolues ramenées à celles de l'onglet
    internal static Point PositionOnglet(int x, int y)
    { return new Point(x - 15, y - 112); }
    /// <summary>
    /// Returns the control with its own type, so a field can be created, added to the page and kept
    /// in one expression.
    /// </summary>
    internal static T AjouteSurOnglet<T>(TabPage v, T c) where T : Control
    { v.Controls.Add(c); return c; }
    /// <summary>
    /// Builds a labelled input with a 70-pixel label, a size and a maximum length, placed at form
    /// coordinates converted to page coordinates.
    /// </summary>
    private static ChampSaisie SaisieOnglet(string lib, int x, int y, int l, int h, int max, ref TabPage v)
    { return AjouteSurOnglet(v, new ChampSaisie { Libelle = lib, LargeurLibelle = 70, Location = PositionOnglet(x, y), Size = new Size(l, h), MaxLength = max }); }

    public Fiche_Personne(string mode = "Création", long id = 0) : base("Gestion des ressources humaines ou matérielles", 614, 577, mode, id, 520, 38)
    {
        Ajoute(new Label { Text = "ATTENTION : pensez à laisser au moins une personne en mode \"Superviseur\"",
            Location = new Point(15, 44), Size = new Size(496, 20), ForeColor = Color.Red, Font = Theme.Police });

        ONG_Onglet1 = Ajoute(new OngletTelralor { Location = new Point(15, 86), Size = new Size(586, 477) });
        var pageCoordonnees = new TabPage("Coordonnées") { BackColor = Color.White };
        var pageCommentaire = new TabPage("Commentaire") { BackColor = Color.White };
        var pageProjets = new TabPage("Projets") { BackColor = Color.White };
        // Page order is Coordonnées, Projets, Commentaire, so index 1 is Projets, the tab Valide
        // brings forward when the hours grid is rejected.
        ONG_Onglet1.TabPages.AddRange(new[] { pageCoordonnees, pageProjets, pageCommentaire });

        // ---- Coordonnées ----
        AjouteSurOnglet(pageCoordonnees, new Label { Text = "Civilité", Location = PositionOnglet(21, 128), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        Combo_Civilite = AjouteSurOnglet(pageCoordonnees, new ComboTelralor { Location = PositionOnglet(91, 123), Width = 195 });
        Combo_Civilite.Items.AddRange(Civilites);

        SAI_NOMPRENOM = SaisieOnglet("Nom", 21, 153, 572, 32, 50, ref pageCoordonnees);
        Bulle.SetToolTip(SAI_NOMPRENOM, "Nom + prénom du collaborateur");
        EMail = SaisieOnglet("E-Mail", 21, 214, 572, 32, 250, ref pageCoordonnees);
        Adresse = SaisieOnglet("Adresse", 21, 244, 572, 90, 250, ref pageCoordonnees); Adresse.Multiligne = true;
        CodePostal = SaisieOnglet("CP", 21, 334, 163, 32, 10, ref pageCoordonnees);
        Ville = AjouteSurOnglet(pageCoordonnees, new ChampSaisie { Libelle = "Ville", LargeurLibelle = 40, Location = PositionOnglet(184, 334), Size = new Size(409, 32), MaxLength = 100 });
        Pays = SaisieOnglet("Pays", 21, 364, 572, 32, 100, ref pageCoordonnees);
        Telephone1 = SaisieOnglet("Tél. (1)", 21, 394, 279, 32, 20, ref pageCoordonnees);
        Telephone2 = AjouteSurOnglet(pageCoordonnees, new ChampSaisie { Libelle = "Tél. (2)", LargeurLibelle = 70, Location = PositionOnglet(301, 394), Size = new Size(292, 32), MaxLength = 20 });
        Mobile = SaisieOnglet("Mobile", 21, 424, 279, 32, 20, ref pageCoordonnees);

        // Droits utilisateur : libellé sur deux lignes
        LibDroits = AjouteSurOnglet(pageCoordonnees, new Label { Text = "Droits utilisateur - Sélectionnez un profil de groupware" + Environment.NewLine +
                "Sans groupware, le collaborateur est \"Superviseur\", c'est à dire avec tous les droits.",
            Location = PositionOnglet(20, 470), Size = new Size(573, 36), Font = Theme.Police, ForeColor = Theme.Texte });
        Combo_Groupware = AjouteSurOnglet(pageCoordonnees, new ChampCombo { Libelle = "Groupware", LargeurLibelle = 80, Location = PositionOnglet(21, 509), Size = new Size(265, 24) });
        // The list is filled here so Lit can select a groupware by id right after construction.
        RemplitGroupwares();
        var btnVoirDroits = AjouteSurOnglet(pageCoordonnees, new BoutonCampinGest { Location = PositionOnglet(290, 509), Size = new Size(26, 24),
            Image = ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png") });
        if (btnVoirDroits.Image == null) btnVoirDroits.Text = "..."; // repère quand l'image est absente
        Bulle.SetToolTip(btnVoirDroits, "Gérer les Groupwares");
        // Only users with the P_GROUPWARE right open the groupware table. The current choice is
        // saved, the list is reloaded after the modal dialog closes, and the choice is restored by
        // id, so names edited there show at once.
        btnVoirDroits.Click += (s, e) => Protege(() =>
        {
            if (!Droits.Autorise("P_GROUPWARE")) return;
            var select = Combo_Groupware.Valeur;
            using (var f = new Fen_GroupwareTableau()) f.ShowDialog(this);
            RemplitGroupwares();
            Combo_Groupware.Valeur = select;
        });

        // ---- Commentaire ----
        Commentaire = AjouteSurOnglet(pageCommentaire, new ChampSaisie { Libelle = "Commentaire", LibelleEnHaut = true, Multiligne = true,
            Location = PositionOnglet(21, 122), Size = new Size(540, 420), MaxLength = 500 });

        // ---- Projets : ressource, initiales, couleur, groupe, horaires propres ----
        Ressource = AjouteSurOnglet(pageProjets, new CheckBox
        {
            Text = "Ressource matérielle ou externe : ne sera pas utilisateur de SoftyGest Projet",
            Location = new Point(10, 12), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte
        });
        Bulle.SetToolTip(Ressource, "Une machine, un sous-traitant... : il peut être mis sur les étapes, mais n'apparaît pas dans la fenêtre de connexion" +
            Environment.NewLine + "(ni sur le PC, ni sur le téléphone) et n'a ni mot de passe ni droits.");
        // Ticking Ressource greys out the groupware choice, since a resource has no rights; Valide
        // also ignores the combo in that case.
        Ressource.CheckedChanged += (s, e) => AppliqueRessource();

        Initiales = AjouteSurOnglet(pageProjets, new ChampSaisie { Libelle = "Initiales", LargeurLibelle = 70,
            Location = new Point(10, 46), Size = new Size(160, 28), MaxLength = 5 });
        Bulle.SetToolTip(Initiales, "Affichées à côté des barres du Gantt");
        AjouteSurOnglet(pageProjets, new Label {
            Text = "Couleur",
            Location = new Point(200, 52), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police
        });
        Couleur = AjouteSurOnglet(pageProjets, new ChoixCouleur { Location = new Point(262, 48) });

        Combo_Groupe = AjouteSurOnglet(pageProjets, new ChampCombo { Libelle = "Groupe", LargeurLibelle = 70, Location = new Point(10, 84), Size = new Size(300, 24) });
        Bulle.SetToolTip(Combo_Groupe, "Sert seulement à classer les listes (ex. : Ouvriers, Direction, Machines)");
        RemplitGroupes();
        var btnGroupes = AjouteSurOnglet(pageProjets, new BoutonCampinGest { Location = new Point(314, 84), Size = new Size(26, 24),
            Image = ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png") });
        if (btnGroupes.Image == null) btnGroupes.Text = "...";
        Bulle.SetToolTip(btnGroupes, "Gérer les groupes de collaborateurs");
        // Same save, reload and restore pattern as the groupware button, without any rights check.
        btnGroupes.Click += (s, e) => Protege(() =>
        {
            var select = Combo_Groupe.Valeur;
            using (var f = new Fen_GroupePersTableau()) f.ShowDialog(this);
            RemplitGroupes();
            Combo_Groupe.Valeur = select;
        });

        HorairesPropres = AjouteSurOnglet(pageProjets, new CheckBox
        {
            Text = "Horaires propres (temps partiel)",
            Location = new Point(10, 122), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte
        });
        // La grille est placée directement sur l'onglet, sous la case à cocher
        Grille.Location = new Point(10, 148);
        // Added without PositionOnglet because the Projets controls already use page coordinates.
        pageProjets.Controls.Add(Grille);
        AjouteSurOnglet(pageProjets, new Label { Text = "Sinon : horaires de l'entreprise", Location = new Point(300, 124), AutoSize = true,
            ForeColor = Theme.Gris, Font = Theme.Police });
        Bulle.SetToolTip(HorairesPropres, "Une étape dont il est le seul sur la fiche se calcule sur ses horaires propres.");
        // Creation and Lit also set Enabled themselves, so the grid state matches the box after
        // loading.
        HorairesPropres.CheckedChanged += (s, e) => Grille.Enabled = HorairesPropres.Checked;

        // Les initiales se proposent d'après le nom, tant qu'on ne les a pas saisies à la main
        SAI_NOMPRENOM.Modification += (s, e) => { if (!_initialesSaisies) Initiales.Valeur = InitialesDe(SAI_NOMPRENOM.Valeur); };
        // Any key press in the field counts as manual entry; only Lit recomputes the flag.
        Initiales.Saisie.KeyPress += (s, e) => _initialesSaisies = true;
    }

    // Initiales proposées : 1re lettre de chaque mot (max 3) ; "Jean Martin" → "JM", "Durand" → "DU"
    internal static string InitialesDe(string nom)
    {
        // Splits on spaces, hyphens, apostrophes and dots and drops empty pieces; null is treated
        // as an empty name.
        string[] mots = (nom ?? "").Split(new[] { ' ', '-', '\'', '.' }, StringSplitOptions.RemoveEmptyEntries);
        // One word gives its first two letters, or the whole word if it is shorter. Several words
        // give the first letter of up to three of them: "Jean-Paul de Martin" splits into Jean,
        // Paul, de, Martin and gives "JPd", upper-cased to "JPD".
        string s = mots.Length == 0 ? "" : mots.Length == 1 ? (mots[0].Length >= 2 ? mots[0].Substring(0, 2) : mots[0]) :
            new string(mots.Take(3).Select(m => m[0]).ToArray());
        return s.ToUpperInvariant();
    }

    private void RemplitGroupes()
    {
        // Shows NOM in the combo and keeps IDGROUPEPERS as each item's value, sorted by name.
        Combo_Groupe.Remplit(Bdd.Requete("SELECT IDGROUPEPERS, NOM FROM GROUPEPERS ORDER BY " + Bdd.Alpha("NOM")), "NOM", "IDGROUPEPERS");
    }

    private void AppliqueRessource()
    {
        // Only the groupware controls are greyed out; every other field stays editable for a
        // resource.
        Combo_Groupware.Enabled = !Ressource.Checked;
        LibDroits.Enabled = !Ressource.Checked;
    }

    private void RemplitGroupwares()
    {
        Combo_Groupware.Remplit(Bdd.Requete("SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY " + Bdd.Alpha("NOMGROUPWARE")), "NOMGROUPWARE", "IDGROUPWARE");
    }

    // Vrai si ce collaborateur est le dernier qui peut ouvrir SoftyGest Projet.
    // Le logiciel refuse de le retirer : on se bloquerait dehors.
    public static bool EstDernierSuperviseur(long id)
    {
        // A person who has a groupware is never the last supervisor. When no row matches, gw is
        // null and the code falls through to the count.
        object gw = Bdd.Valeur("SELECT IDGROUPWARE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id));
        if (gw != null && gw != DBNull.Value) return false;   // il a un groupware, il reste utilisable
        // Counts the other non-resource people without a groupware, treating a null RESSOURCE as
        // 0. If A and B both lack a groupware, checking A counts B, gets 1 and returns false.
        return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE IS NULL" +
            " AND COALESCE(RESSOURCE, 0) = 0 AND PECLEUNIK <> @P", ("@P", id))) == 0;
    }

    protected override void Creation()
    {
        // Clears the civility and suggests the next colour for PERSONNE. It also shows the
        // fallback hours in a disabled grid, because own hours start unticked.
        Combo_Civilite.SelectedIndex = -1;
        ChampInitial = SAI_NOMPRENOM;
        Couleur.Valeur = ChoixCouleur.Suivante("PERSONNE");
        // LitHoraires(null) gives the same hours Lit falls back to when a person has no own hours.
        Grille.Affiche(DonneesProjet.LitHoraires(null));
        Grille.Enabled = false;
        AppliqueRessource();
    }

    protected override bool Lit()
    {
        // Returns false when no row has this key, so none of the controls below are filled.
        DataRow ligne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Id);
        if (ligne == null) return false;
        // A null or out-of-range civility shows no selection; a stored 2 selects Mademoiselle.
        int civ = ligne["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(ligne["CIVILITE"]);
        Combo_Civilite.SelectedIndex = civ >= 1 && civ <= 3 ? civ - 1 : -1;
        SAI_NOMPRENOM.Valeur = Txt(ligne["NOMPRENOM"]);
        Combo_Groupware.Valeur = ligne["IDGROUPWARE"] is DBNull ? 0L : Convert.ToInt64(ligne["IDGROUPWARE"]);
        EMail.Valeur = Txt(ligne["EMAIL"]);
        Adresse.Valeur = Txt(ligne["ADRESSE"]);
        CodePostal.Valeur = Txt(ligne["CODEPOSTAL"]);
        Ville.Valeur = Txt(ligne["VILLE"]);
        Pays.Valeur = Txt(ligne["PAYS"]);
        Telephone1.Valeur = Txt(ligne["TELEPHONE1"]);
        Telephone2.Valeur = Txt(ligne["TELEPHONE2"]);
        Mobile.Valeur = Txt(ligne["MOBILE"]);
        Commentaire.Valeur = Txt(ligne["COMMENTAIRE"]);
        // The chained assignment also records the loaded flag for Valide. AppliqueRessource is
        // called again at the end, so the groupware controls match either way.
        Ressource.Checked = _etaitRessource = Dec(ligne["RESSOURCE"]) == 1m;
        Initiales.Valeur = Txt(ligne["INITIALES"]);
        // Initials count as hand-typed only when stored and different from the suggestion. Stored
        // "JM" for "Jean Martin" keeps following name edits; stored "JEM" does not.
        _initialesSaisies = Initiales.Valeur.Trim() != "" && Initiales.Valeur.Trim() != InitialesDe(SAI_NOMPRENOM.Valeur);
        // Empty stored initials are replaced by the suggestion. It is written to the row only if
        // Valide saves the form.
        if (Initiales.Valeur.Trim() == "") Initiales.Valeur = InitialesDe(SAI_NOMPRENOM.Valeur);
        // A null colour falls back to the first palette entry.
        Couleur.Valeur = ligne["COULEUR"] is DBNull ? ChoixCouleur.Palette[0] : Convert.ToInt32(ligne["COULEUR"]);
        Combo_Groupe.Valeur = ligne["IDGROUPEPERS"] is DBNull ? 0L : Convert.ToInt64(ligne["IDGROUPEPERS"]);
        HorairesPropres.Checked = Dec(ligne["HORAIRESPROPRES"]) == 1m;
        var horaires = DonneesProjet.LitHoraires(Id);
        // Own hours are shown only when the box is ticked and the stored hours are not empty;
        // otherwise the fallback hours fill the grid.
        Grille.Affiche(HorairesPropres.Checked && !horaires.Vide ? horaires : DonneesProjet.LitHoraires(null));
        Grille.Enabled = HorairesPropres.Checked;
        AppliqueRessource();
        Text = "Gestion de : " + SAI_NOMPRENOM.Valeur.Trim();
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(SAI_NOMPRENOM, "Veuillez indiquer le nom/prénom du collaborateur ou de la ressource matérielle.")) return false;
        // A resource is saved without a groupware whatever the combo shows; a gw of 0 is written
        // as NULL below.
        long gw = Ressource.Checked ? 0 : Combo_Groupware.ValeurId;

        // Le logiciel ne peut pas se retirer lui-même, ni devenir une ressource :
        // on se refuserait à soi-même, ou on laisserait plus personne.
        if (Ressource.Checked && ModeOuverture != "Création")
        {
            // Globales.gnUtilisateur holds the connected person's key, so a user cannot turn their
            // own record into a resource.
            if (Id == Globales.gnUtilisateur)
            {
                Outils.Info("Vous êtes connecté avec ce collaborateur : il ne peut pas devenir une ressource matérielle ou externe.");
                return false;
            }
            // Making the last no-groupware person a resource would leave no one who is not a
            // resource and has no groupware.
            if (EstDernierSuperviseur(Id))
            {
                Outils.Info("Ce collaborateur est le dernier \"Superviseur\" : il ne peut pas devenir une ressource matérielle ou externe.");
                return false;
            }
        }
        // Démo : plafond d'utilisateurs (une ressource ne compte pas, elle ne se connecte pas)
        if (!Ressource.Checked && (ModeOuverture == "Création" || _etaitRessource) &&
            LimitesDemo.RefuseUtilisateur(ModeOuverture == "Création" ? 0 : Id)) return false;
        // Horaires propres : il faut au moins un jour travaillé
        Horaires horaires = null;
        // A null from Grille.Lit stops the save and brings the Projets tab forward. When own hours
        // are unticked, horaires stays null, and that null is what EnregistreHoraires receives.
        if (HorairesPropres.Checked && (horaires = Grille.Lit()) == null) { ONG_Onglet1.SelectedIndex = 1; return false; }   // onglet Projets
        // Giving a groupware to the last supervisor is refused. The check is skipped in creation
        // mode, where the record is not stored yet.
        if (gw != 0 && ModeOuverture != "Création" && EstDernierSuperviseur(Id))
        {
            Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : laissez-le sans groupware.");
            Combo_Groupware.Combo.Focus();
            return false;
        }
        // The same map serves insert and update. Empty choices become DBNull, and no civility
        // selected gives CIVILITE 0 (index -1 plus 1).
        var donnees = new Dictionary<string, object>
        {
            ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
            ["CIVILITE"] = Combo_Civilite.SelectedIndex + 1,
            ["IDGROUPWARE"] = gw == 0 ? (object)DBNull.Value : gw,
            ["EMAIL"] = EMail.Valeur,
            ["ADRESSE"] = Adresse.Valeur,
            ["CODEPOSTAL"] = CodePostal.Valeur,
            ["VILLE"] = Ville.Valeur,
            ["PAYS"] = Pays.Valeur,
            ["TELEPHONE1"] = Telephone1.Valeur,
            ["TELEPHONE2"] = Telephone2.Valeur,
            ["MOBILE"] = Mobile.Valeur,
            ["COMMENTAIRE"] = Commentaire.Valeur,
            ["RESSOURCE"] = Ressource.Checked ? 1 : 0,
            ["INITIALES"] = VideEnNull(Initiales.Valeur.Trim().ToUpperInvariant()),
            ["COULEUR"] = Couleur.Valeur,
            ["IDGROUPEPERS"] = Combo_Groupe.ValeurId == 0 ? (object)DBNull.Value : Combo_Groupe.ValeurId,
            ["HORAIRESPROPRES"] = HorairesPropres.Checked ? 1 : 0
        };
        // The person and its hours are written in one transaction. Any failure rolls both back,
        // and the exception is rethrown to the caller.
        Bdd.TransactionDebut();
        try
        {
            // In creation the new key is stored in Id before the hours are saved, so the hours
            // attach to the new row.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("PERSONNE", donnees, "PECLEUNIK");
            else Bdd.Modifie("PERSONNE", donnees, "PECLEUNIK", Id);
            DonneesProjet.EnregistreHoraires(Id, horaires);
            Bdd.TransactionFin();
        }
        catch { Bdd.TransactionAnnule(); throw; }
        return true;
    }
}
