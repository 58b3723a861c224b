using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>
/// Le dossier d'exemple « EXEMPLE », installé au premier lancement du logiciel sur le poste :
/// l'exemple de la maquette (voir RemplissageTest), dont le mot de passe de chaque
/// collaborateur est la lettre D (voir Fen_Login).
/// </summary>
internal static class BaseExemple
{
    public const string Nom = "EXEMPLE";

    public static void InstalleSiPremierLancement()
    {
        if (Dossiers.Liste().Count > 0) return;
        try
        {
            Dossiers.Cree(Nom, "MN");
            Dossiers.ConnexionMonoposte(Nom);
            Bdd.MetAJourBase();
            RemplissageTest.Remplit(null!, false);
            Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE LOGIN IS NULL OR LOGIN = ''", ("@L", Demarrage.EmpreinteMotDePasse("D")));
        }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Le dossier d'exemple n'a pas pu être installé"); }
    }
}
