namespace ZalriTix.Commun;

/// <summary>
/// Ce poste a une version du programme plus ancienne que celle qui a déjà mis la base à jour
/// (voir Bdd.ControleVersionPoste) : il ne doit pas l'ouvrir.
/// </summary>
public class VersionPosteException(string versionBase, string versionPoste) : Exception(
    "Ce dossier a été mis à jour par la version " + versionBase + " de SoftyGest Projet, "
    + "et ce poste a la version " + versionPoste + "." + Environment.NewLine + Environment.NewLine
    + "Installez la dernière version de SoftyGest Projet sur ce poste avant d'ouvrir le dossier.");
