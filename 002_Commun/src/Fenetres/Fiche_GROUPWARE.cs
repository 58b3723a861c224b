/*
 * Builds the edit form for one groupware, whose checkboxes map one-to-one to permission columns of
 * the GROUPWARE table. The constructor places one checkbox per entry of Cases in its tab and
 * indexes it by column name in _cases. Lit fills the name and the boxes from the row whose
 * IDGROUPWARE equals Id. Valide writes them back, inserting when the mode is "Création" and
 * updating otherwise. Each Nom must therefore match a column, and each Volet must be an index into
 * Volets.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Fiche d'un groupware : les cases accordent chaque droit de SoftyGest Projet.</summary>
public class Fiche_GROUPWARE : FicheSimple
{
    // Les onglets.
    private static readonly string[] Volets = { "Paramétrage", "Projets", "Documents" };

    /// <summary>
    /// Nom is both the GROUPWARE column and the _cases key; the order of entries within a tab sets
    /// their place on screen.
    /// </summary>
    internal static readonly (string Nom, int Volet, string Libelle)[] Cases =
    {
        ("A_SOCIETE",      0, "Accède au paramétrage de la société"),
        ("P_LICENCE",      0, "Peut enregistrer/désenregistrer la licence de [L]"),
        ("P_SAUVEGARDE",   0, "Peut sauvegarder les données"),
        ("P_RESTAURE",     0, "Peut restaurer des données en mode monoposte"),
        ("CM_PROJET",      1, "Peut créer et modifier les projets (fiche projet, ajout d'étapes)"),
        ("S_PROJET",       1, "Peut supprimer un projet ou une étape"),
        ("M_GANTT",        1, "Peut modifier le Gantt (déplacer, étirer, enchaîner)"),
        ("V_ETAPE",        1, "Peut verrouiller / déverrouiller une étape"),
        ("P_INTERVENANT",  1, "Peut gérer les horaires et jours fermés"),
        ("M_AVANCEAUTRE",  1, "Peut saisir le % fait sur les étapes des autres"),
        ("A_DOC",          2, "Peut ajouter des documents (projet, étape)"),
        ("M_DOC",          2, "Peut remplacer les documents qu'il a ajoutés"),
        ("M_DOCAUTRE",     2, "Peut remplacer les documents ajoutés par les autres"),
        ("S_DOC",          2, "Peut supprimer des documents"),
    };

    private readonly ChampSaisie NOMGROUPWARE;          // Le nom du groupware
    private readonly Dictionary<string, CheckBox> _cases = new();  // Une case par droit

    public Fiche_GROUPWARE(string mode = "Création", long id = 0) : base("Gestion du Groupware", 922, 427, mode, id, 829, 52)
    {
        // Une note rappelle que le groupware n'est facultatif que pour le superviseur.
        Ajoute(new Label { Text = "Note : inutile de créer un groupware ayant tous les droits. Il suffit de ne pas sélectionner de groupware dans la fiche du collaborateur pour être \"Superviseur\"", Location = new Point(10, 35), Size = new Size(906, 20), ForeColor = Theme.Texte, Font = Theme.PoliceTitre, UseMnemonic = false });

        // Le nom du groupware
        NOMGROUPWARE = Saisie("Nom du Groupware", 17, 64, 636, 32, 110, 50);

        // Les cases, rangées dans trois onglets.
        var onglets = Ajoute(new OngletTelralor { Location = new Point(6, 115), Size = new Size(908, 300) });
        foreach (var titre in Volets) onglets.TabPages.Add(new TabPage(titre) { BackColor = Color.White });

        // One counter per tab, so each tab's boxes are numbered from zero independently.
        var ligne = new int[Volets.Length];                       // La prochaine ligne libre de chaque onglet
        foreach (var (nom, volet, libelle) in Cases)
        {
            var cb = new CheckBox
            {
                Text = libelle.Replace("[L]", "SoftyGest Projet"),
                Location = new Point(11 + ligne[volet] / 7 * 440, 8 + ligne[volet] % 7 * 34),
                AutoSize = true, ForeColor = Theme.Texte, Font = Theme.Police,
                UseMnemonic = false,
            };
            onglets.TabPages[volet].Controls.Add(cb);
            // A repeated Nom would replace the earlier box here, leaving that box on screen but
            // never read or saved.
            _cases[nom] = cb;
            ligne[volet]++;
        }

        // Deux petits boutons par onglet : tout cocher ou tout décocher.
        for (int v = 0; v < Volets.Length; v++)
        {
            // The for variable is shared by all iterations, so without this copy every lambda
            // would see v = 3 after the loop and index past the last tab.
            int volet = v;
            var aucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(798, 12), Size = new Size(44, 24) };
            var tous  = new BoutonCampinGest { Text = "Tous", Location = new Point(844, 12), Size = new Size(44, 24) };
            aucun.Click += (_, _) => Coche(volet, false);
            tous.Click  += (_, _) => Coche(volet, true);
            onglets.TabPages[v].Controls.Add(aucun);
            onglets.TabPages[v].Controls.Add(tous);
        }
    }

    /// <summary>
    /// Sets every box whose tab index equals volet; boxes in other tabs keep their state.
    /// </summary>
    private void Coche(int volet, bool valeur)
    {
        foreach (var (nom, v, _) in Cases)
            if (v == volet) _cases[nom].Checked = valeur;
    }

    protected override bool Lit()
    {
        var l = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", Id);   // Le groupware recherché
        if (l is null) return false;                                       // Groupware non trouvé

        NOMGROUPWARE.Valeur = Txt(l["NOMGROUPWARE"]);   // On affiche le nom du groupware
        // A NULL column reads as unchecked, and so does any stored value other than 1.
        foreach (var (nom, c) in _cases) c.Checked = l[nom] is not DBNull && Convert.ToInt32(l[nom]) == 1;
        return true;
    }

    protected override bool Valide()
    {
        // Le nom du groupware est obligatoire.
        if (Obligatoire.Refuse(NOMGROUPWARE, "Veuillez donner un nom à votre groupware.")) return false;

        var valeurs = new Dictionary<string, object?> { ["NOMGROUPWARE"] = NOMGROUPWARE.Valeur.Trim() };
        // Stored as 1 or 0, which is the form Lit tests with == 1.
        foreach (var (nom, c) in _cases) valeurs[nom] = c.Checked ? 1 : 0;

        // Id takes the key returned by the insert.
        if (ModeOuverture == "Création") Id = Bdd.AjouteId("GROUPWARE", valeurs, "IDGROUPWARE");
        else Bdd.Modifie("GROUPWARE", valeurs, "IDGROUPWARE", Id);
        return true;
    }
}
