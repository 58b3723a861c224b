/*
 * Shows the GROUPEPERS rows sorted by name in a table window. New opens Fiche_GroupePers with id
 * 0, and edit opens it with the selected id. Delete asks for confirmation before it removes the
 * group.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fen_GroupePersTableau : TableauSP
{
    public Fen_GroupePersTableau() : base("Groupes de collaborateurs", 401, 288,
        "SELECT IDGROUPEPERS, NOM FROM GROUPEPERS ORDER BY " + Bdd.Alpha("NOM"), "IDGROUPEPERS",
        ("NOM", "Groupe", 0)) { }
    protected override void Nouveau() { OuvreFiche(new Fiche_GroupePers(0)); }
    protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_GroupePers(IdSelectionne)); }
    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer ce groupe ?" + System.Environment.NewLine +
            "Ses collaborateurs seront simplement sans groupe.")) return;
        // People are detached first so that no PERSONNE row still points at the group id deleted
        // on the next line.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPEPERS = NULL WHERE IDGROUPEPERS = @I", ("@I", id));
        Bdd.Execute("DELETE FROM GROUPEPERS WHERE IDGROUPEPERS = @I", ("@I", id));
        Modifie = true;
        Affiche();
    }
}
