namespace ZalriTix.Fenetres;

using CalculProjet;
using Syncfusion.WinForms.DataGrid;
using Commun;

/// <summary>
/// Projet : identité, couleur, état et commentaire.
/// </summary>
public class Fiche_Projet : FicheSimple
{
    private readonly ChampSaisie Nom, Client, Commentaire;
    private readonly ChoixCouleur Couleur;
    private readonly CheckBox Termine;

    /// <summary>Identifiant sélectionné.</summary>
    public long IdProjet => Id;

    private readonly PanneauDocuments _documents = new(false);

        /// <summary>Ouvre la fenêtre.</summary>
        /// <param name="id">Clé concernée.</param>
        public Fiche_Projet(long id)
        : base(id == 0 ? "Nouveau projet" : "Projet", 860, 520, id == 0 ? "Création" : "Modif", id, 764, 44)
    {
        Nom = Saisie("Nom du projet", 16, 46, 520, 28, 110, 100);
        Nom.LibelleImportant = true;
        Client = Saisie("Client", 16, 80, 520, 28, 110, 150);
        Client.Indication = "Facultatif";
        Ajoute(new Label { Text = "Couleur", Location = new Point(16, 120), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        Couleur = Ajoute(new ChoixCouleur { Location = new Point(126, 116) });
        Bulle.SetToolTip(Couleur, "Distingue le projet dans la vue par collaborateur, qui mélange tous les projets");
        Termine = Ajoute(new CheckBox { Text = "Projet terminé (n'apparaît plus dans la liste des projets en cours)", Location = new Point(16, 152), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });
        var onglets = Ajoute(new OngletTelralor { Location = new Point(16, 186), Size = new Size(828, 320) });
        var page = new TabPage("Commentaire") { BackColor = System.Drawing.Color.White };
        var docs = new TabPage("Documents") { BackColor = System.Drawing.Color.White };
        onglets.TabPages.AddRange([page, docs]);
// retrait visuel autour du commentaire
        page.Padding = new Padding(36);
        Commentaire = new ChampSaisie { Multiligne = true, LargeurLibelle = 0, Dock = DockStyle.Fill, MaxLength = 2000 };
        page.Controls.Add(Commentaire);
        docs.Controls.Add(_documents);
        ChampInitial = Nom;
    }

    /// <summary> Nouveau projet : la couleur suivante de la palette est proposée ; les
    /// documents ne s'ajoutent qu'une fois le projet enregistré.</summary>
    protected override void Creation()
    {
        Couleur.Valeur = ChoixCouleur.Suivante("PROJET");
        _documents.Bloque("Les documents s'ajoutent une fois le projet enregistré.");
    }

    /// <summary>Lit.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Lit()
    {
        var r = Bdd.LitRecherchePremier("PROJET", "IDPROJET", Id);
        if (r == null) return false;
        Nom.Valeur = Txt(r["NOM"]);
        Client.Valeur = Txt(r["CLIENT"]);
        // A null colour falls back to the first palette entry.
        Couleur.Valeur = r["COULEUR"] is DBNull ? ChoixCouleur.Palette[0] : Convert.ToInt32(r["COULEUR"]);
        // Only 1 counts as finished, and a null value reads as 0.
        Termine.Checked = Dec(r["TERMINE"]) == 1m;
        Commentaire.Valeur = Txt(r["COMMENTAIRE"]);
        Text = "Projet : " + Nom.Valeur.Trim();
        _documents.Affiche(Id, 0L);
        return true;
    }

    /// <summary>Valide.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Valide()
    {
        if (Obligatoire.Refuse(Nom, "Le nom du projet est obligatoire.")) return false;
        var v = new Dictionary<string, object?>
        {
            ["NOM"] = Nom.Valeur.Trim(),
            ["CLIENT"] = VideEnNull(Client.Valeur.Trim()),
            ["COULEUR"] = Couleur.Valeur,
            ["TERMINE"] = Termine.Checked ? 1 : 0,
            ["COMMENTAIRE"] = VideEnNull(Commentaire.Valeur)
        };
        if (ModeOuverture == "Création")
        {
            // The creation date is set only on insert, so later edits keep it.
            v["DATECREATION"] = DateTime.Now;
            // Id now holds the new key. IdProjet exposes it, so Nouveau can return it.
            Id = Bdd.AjouteId("PROJET", v, "IDPROJET");
        }
        else
            Bdd.Modifie("PROJET", v, "IDPROJET", Id);
        return true;
    }

    /// <summary>Crée un projet « feuille blanche ». Renvoie son identifiant, 0 si abandon.</summary>
    /// <param name="parent">Fenêtre parente.</param>
    public static long Nouveau(IWin32Window parent)
    {
        if (!Droits.Autorise("CM_PROJET")) return 0;
        if (LimitesDemo.RefuseProjet()) return 0;
        using var f = new Fiche_Projet(0);
        // The result is 0 when the right is missing, the demo limit refuses, or the dialog is
        // cancelled. Modifie and Supprime reject 0, so it never acts as a key.
        return f.ShowDialog(parent) == DialogResult.OK ? f.IdProjet : 0;
    }

    /// <summary>Modifie un projet et renvoie s'il a été enregistré.</summary>
    /// <param name="parent">Fenêtre parente.</param>
    /// <param name="id">Clé concernée.</param>
    public static bool Modifie(IWin32Window parent, long id)
    {
        if (id == 0 || !Droits.Autorise("CM_PROJET")) return false;
        using var f = new Fiche_Projet(id);
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary> Supprime un projet avec toutes ses lignes. Le projet terminé reste dans
    /// la base s'il n'apparaît plus à l'écran — sa suppression se demande explicitement, avec
    /// le compte de ce qui va sauter.</summary>
    /// <param name="id">Clé concernée.</param>
    public static bool Supprime(long id)
    {
        if (id == 0 || !Droits.Autorise("S_PROJET")) return false;
        if (LimitesDemo.RefuseSuppressionProjet()) return false;
        // A missing name gives an empty string instead of an exception.
        var nom = Convert.ToString(Bdd.Valeur("SELECT NOM FROM PROJET WHERE IDPROJET = @I", ("@I", id)) ?? "").Trim();
        // Both counts are read before asking, so the confirmation shows how much will be lost.
        var nEtapes = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM ETAPE WHERE IDPROJET = @I", ("@I", id)));
        var nDoc = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT WHERE IDPROJET = @I", ("@I", id)));
        if (!Outils.OuiNon("Supprimer le projet « " + nom + " » ?" + Environment.NewLine + Environment.NewLine +
                "Ses " + nEtapes + " ligne(s) (étapes, groupes, dates clés) et ses " + nDoc + " document(s) seront supprimés aussi." + Environment.NewLine + Environment.NewLine +
                "Pour seulement le retirer de la liste, cochez plutôt « Projet terminé » dans sa fiche."))
            return false;
        Bdd.Execute("DELETE FROM PROJET WHERE IDPROJET = @I", ("@I", id));
        return true;
    }
}

/// <summary> Tableau des projets à afficher dans l'écran principal.</summary>
public class Fen_ProjetTableau : TableauSP
{
    private readonly CheckBox _termines;
    /// <summary>Projet sélectionné.</summary>
    public long ProjetAAfficher { get; private set; }

    /// <summary>Ouvre la fenêtre.</summary>
    public Fen_ProjetTableau()
        : base("Liste des projets", 760, 420, "", "IDPROJET",
            ("NOM", "Projet", 0), ("CLIENT", "Client", 180),
            ("DEBUTTXT", "Début", 110), ("FINTXT", "Fin prévue", 110), ("ETAT", "État", 80))
    {
        // The table is shortened by 30 px to leave room for the checkbox anchored beneath it.
        TABLE.Height -= 30;
        _termines = new CheckBox
        {
            Text = "Afficher les projets terminés",
            Location = new Point(14, TABLE.Bottom + 6),
            AutoSize = true,
            Font = Theme.Police,
            ForeColor = Theme.Texte,
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom
        };
        Controls.Add(_termines);
        _termines.CheckedChanged += (_, _) => Protege(Affiche);
        Action("Afficher ce projet dans l'écran principal", "IA_Voir_Bleu_16.png", ">", "Afficher ce projet dans l'écran principal", () =>
        {
            // With nothing selected, the window stays open.
            if (IdSelectionne == 0) return;
            ProjetAAfficher = IdSelectionne;
            Close();
        });
    }

    /// <summary>Construit la requête.</summary>
    /// <returns>Requête à exécuter.</returns>
    protected override string Requete()
    {
        // While _termines is still null, finished projects are filtered out. COALESCE counts a
        // null TERMINE as not finished.
        var filtre = _termines?.Checked == true ? "" : " WHERE COALESCE(P.TERMINE, 0) = 0";
        return "SELECT P.IDPROJET, P.NOM, P.CLIENT, P.TERMINE, (SELECT MIN(E.DEBUT) FROM ETAPE E WHERE E.IDPROJET = P.IDPROJET AND E.TYPEETAPE <> 1) AS DEBUT FROM PROJET P"
            + filtre + " ORDER BY " + Bdd.Alpha("P.NOM");
    }

    /// <summary>Donne sa valeur à une colonne de travail.</summary>
    /// <param name="t">Éléments reçus.</param>
    protected override void Complete(System.Data.DataTable t)
    {
        // début et fin du projet tirés du planning — sans valeur
        // quand le projet est vide.
        t.Columns.Add("DEBUTTXT", typeof(string));
        t.Columns.Add("FINTXT", typeof(string));
        t.Columns.Add("ETAT", typeof(string));
        // All plannings are loaded once and keyed by project. ToDictionary throws if two plannings
        // share the same Projet.
        var plannings = ZalriTix.Commun.DonneesProjet.ChargePlannings(null, Array.Empty<long>())
            .ToDictionary(p => p.Projet);
        foreach (System.Data.DataRow r in t.Rows)
        {
            var id = Convert.ToInt64(r["IDPROJET"]);
            r["ETAT"] = Dec(r["TERMINE"]) == 1m ? "Terminé" : "En cours";
            if (!plannings.TryGetValue(id, out var p) || p.Etapes.Count == 0) continue;
            // Groups are skipped, because a group spans the dates of its steps. Each end date
            // comes from p.Fin for the step.
            var lignes = p.Etapes.Where(e => e.Type != TypeEtape.Groupe)     // un groupe : les dates de ses étapes
                .Select(e => (Debut: e.Debut, Fin: p.Fin(e.Id))).ToList();
            // A project holding only groups keeps empty start and end dates.
            if (lignes.Count == 0) continue;
            r["DEBUTTXT"] = lignes.Min(x => x.Debut).ToString("dd/MM/yyyy");
            r["FINTXT"] = lignes.Max(x => x.Fin).ToString("dd/MM/yyyy");
        }
    }

    /// <summary>Nombre lu ou zéro.</summary>
    /// <param name="v">Valeur du champ.</param>
    /// <returns>Valeur reçue.</returns>
    private static decimal Dec(object? v) => v is DBNull or null ? 0m : Convert.ToDecimal(v);

    /// <summary>Ajoute un élément.</summary>
    protected override void Nouveau()
    {
        if (Fiche_Projet.Nouveau(this) == 0) return;
        Modifie = true;
        Affiche();
    }

    /// <summary>Ouvre l'élément sélectionné.</summary>
    protected override void Modifier()
    {
        if (Fiche_Projet.Modifie(this, IdSelectionne))
        {
            Modifie = true;
            Affiche();
        }
    }

    /// <summary>Supprime l'élément indiqué.</summary>
    protected override void Supprimer()
    {
        if (Fiche_Projet.Supprime(IdSelectionne))
        {
            Modifie = true;
            Affiche();
        }
    }
}
