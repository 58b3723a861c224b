/*
 * Edit form for one GROUPEPERS row with a single name field. Id 0 opens it in "Création" mode, and
 * any other id loads that row through Lit. Valide refuses an empty name, then inserts or updates
 * the trimmed name.
 */
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fiche_GroupePers : FicheSimple
{
    private readonly ChampSaisie Nom;

    public Fiche_GroupePers(long id) : base(id == 0 ? "Nouveau groupe" : "Groupe", 430, 110,
        id == 0 ? "Création" : "Modif", id, 334, 44)
    {
        Nom = Saisie("Nom", 16, 46, 300, 28, 50, 50);
        Nom.Indication = "Ex. : Ouvriers";
        ChampInitial = Nom;
    }
    protected override void Creation() { }

    protected override bool Lit()
    {
        var ligne = Bdd.LitRecherchePremier("GROUPEPERS", "IDGROUPEPERS", Id);
        // Returns false when no row has this id.
        if (ligne == null) return false;
        Nom.Valeur = Txt(ligne["NOM"]);
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(Nom, "Le nom du groupe est obligatoire.")) return false;
        var rec = new System.Collections.Generic.Dictionary<string, object>
        {
            ["NOM"] = Nom.Valeur.Trim()
        };
        // The mode string, which the constructor sets from whether id is 0, chooses between insert
        // and update.
        if (ModeOuverture == "Création") Bdd.Ajoute("GROUPEPERS", rec);
        else Bdd.Modifie("GROUPEPERS", rec, "IDGROUPEPERS", Id);
        return true;
    }
}
