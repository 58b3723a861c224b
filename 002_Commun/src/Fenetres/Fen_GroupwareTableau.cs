/*
 * Lists the groupwares by name in a table window and opens Fiche_GROUPWARE to create or edit one.
 * Deleting first counts the people attached to the groupware and warns that they will become
 * "Superviseur". It then detaches them and removes the groupware row.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fen_GroupwareTableau : TableauSP
{
    public Fen_GroupwareTableau() : base("Gestion des Groupwares", 401, 288,
        "SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY "+Bdd.Alpha("NOMGROUPWARE"),
        "IDGROUPWARE", ("NOMGROUPWARE", "Groupware (droits d'accès)", 0)) { }
    protected override void Nouveau() { OuvreFiche(new Fiche_GROUPWARE("Création", 0)); }
    protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_GROUPWARE("Modif", IdSelectionne)); }
    protected override void Supprimer()
    {
        long id = IdSelectionne;
        // Les personnes liées perdent leur groupware (= statut Superviseur) : la question le dit.
        long lies = Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE = @I", ("@I", id)));
        if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer l'enregistrement?" + (lies == 0 ? "" : System.Environment.NewLine +
            lies + " collaborateur(s) de ce groupware deviendront \"Superviseur\", c'est à dire avec tous les droits."))) return;
        // People are detached before the delete, so no PERSONNE row is left pointing at a removed
        // groupware. Their null IDGROUPWARE is the no-groupware state that the question calls
        // "Superviseur".
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE IDGROUPWARE = @I", ("@I", id));
        Bdd.Execute("DELETE FROM GROUPWARE WHERE IDGROUPWARE = @I", ("@I", id));
        Modifie = true;
        Affiche();
    }
}
