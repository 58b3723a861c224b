using System.IO;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Les dossiers du logiciel : chaque dossier a sa propre base (SOFTYGESTPROJET.FDB),
/// sous un répertoire commun à tous les utilisateurs du poste.
/// </summary>
public static class Dossiers
{
    /// <summary>Nom du logiciel : son ini, son registre et ses messages le désignent.</summary>
    public const string NomLogiciel = "SOFTYGESTPROJET2";

    /// <summary>
    /// Le fichier de la base d'un dossier.
    /// </summary>
    public const string NomFichierBase = "SOFTYGESTPROJET.FDB";

    /// <summary>
    /// Le dossier des données du logiciel -- le même pour tous les utilisateurs du poste.
    /// </summary>
    public static string RepDonneesCommun => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NomLogiciel);

    public static string RepDossiers => Path.Combine(RepDonneesCommun, "DOSSIERS");

    public static string Rep(string nom) => Path.Combine(RepDossiers, nom);

    public static List<string> Liste()
    {
        Directory.CreateDirectory(RepDossiers);
        return [.. Directory.GetDirectories(RepDossiers).Select(Path.GetFileName)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)];
    }

    public static bool Existe(string nom) => Directory.Exists(Rep(nom));

    public static void Cree(string nom, string mode)
    {
        Directory.CreateDirectory(Rep(nom));
        Outils.IniEcrit("MODEFONCTIONNEMENT", "MODE", mode, FichierMode(nom));
    }

    /// <summary>Le mode d'un dossier (monoposte, réseau, client/serveur) — "" s'il ne peut pas se lire.</summary>
    public static string Mode(string nom) => Outils.IniLit("MODEFONCTIONNEMENT", "MODE", "", FichierMode(nom));

    /// <summary>Vrai si le dossier est noté comme ayant son serveur sur ce poste.</summary>
    public static bool ServeurSurCePC(string nom) => Outils.IniLit("MODEFONCTIONNEMENT", "SERVEUR_SUR_CE_PC", "", FichierMode(nom)) == "1";

    /// <summary>Note que le serveur du dossier est sur ce poste.</summary>
    public static void NoteServeurSurCePC(string nom) => Outils.IniEcrit("MODEFONCTIONNEMENT", "SERVEUR_SUR_CE_PC", "1", FichierMode(nom));

    /// <summary>Le dossier automatique, lu et écrit dans DOSSIERAUTO.ini.</summary>
    public static string DossierAuto
    {
        get => Outils.IniLit("DOSSIERAUTO", "DOSSIERAUTO", "", FichierDossierAuto);
        set { Directory.CreateDirectory(RepDonneesCommun); Outils.IniEcrit("DOSSIERAUTO", "DOSSIERAUTO", value, FichierDossierAuto); }
    }

    private static string FichierDossierAuto => Path.Combine(RepDonneesCommun, "DOSSIERAUTO.ini");

    private static string FichierMode(string nom) => Path.Combine(Rep(nom), "MODEFONCTIONNEMENT.ini");

    public static string FichierConfigCS(string nom) => Path.Combine(Rep(nom), "ConnexionFirebird.ini");

    /// <summary>Met la base du dossier en local.</summary>
    public static void ConnexionMonoposte(string nom)
    {
        Bdd.BaseLocale = true;
        Parametres.FichierBase = Path.Combine(Rep(nom), NomFichierBase);
    }

    /// <summary>Lit et applique les paramètres de connexion client/serveur du dossier --
    /// renvoie vrai si le dossier a une connexion CS.</summary>
    public static bool ConnexionClientServeur(string nom)
    {
        if (!LitConnexionClientServeur(nom)) return false;
        AppliqueConnexionClientServeur();
        return true;
    }

    /// <summary>
    /// Lit les paramètres de connexion d'un dossier client/serveur dans Globales
    /// (adresse, port, nom et chemin de la base) ; la connexion n'est pas appliquée.
    /// </summary>
    public static bool LitConnexionClientServeur(string nom)
    {
        var f = FichierConfigCS(nom);
        Globales.gsFichierConfig = f;
        if (!File.Exists(f)) return false;
        Globales.gsAdresseServeur = Outils.IniLit("FIREBIRD", "SERVEUR", "", f);
        _ = int.TryParse(Outils.IniLit("FIREBIRD", "PORT", 3110.ToString(), f), out var p);
        Globales.gnPort = p;
        Globales.gsNomBase = nom;
        Globales.gsCheminBaseServeur = Outils.IniLit("FIREBIRD", "BASE", BaseSurServeur(nom), f);
        return true;
    }

    /// <summary>Écrit le fichier de connexion du dossier (section [FIREBIRD]).</summary>
    public static void EnregistreConnexionClientServeur(string nom)
    {
        var f = FichierConfigCS(nom);
        Directory.CreateDirectory(Rep(nom));
        Outils.IniEcrit("FIREBIRD", "SERVEUR", Globales.gsAdresseServeur, f);
        Outils.IniEcrit("FIREBIRD", "PORT", Globales.gnPort.ToString(), f);
        Outils.IniEcrit("FIREBIRD", "LOGIN", "", f);
        Outils.IniEcrit("FIREBIRD", "MDP", "", f);
        Outils.IniEcrit("FIREBIRD", "BASE", Globales.gsCheminBaseServeur, f);
        Globales.gsFichierConfig = f;
    }

    /// <summary>Passe la base sur le serveur décrit par les globales lues du dossier.</summary>
    public static void AppliqueConnexionClientServeur()
    {
        Bdd.BaseLocale = false;
        Parametres.Serveur = Globales.gsAdresseServeur;
        Parametres.Port = Globales.gnPort > 0 ? Globales.gnPort : 3110;
        AccesDistant.Choisit(Globales.gsNomBase, Parametres.Serveur, Parametres.Port);
        Parametres.Utilisateur = "SYSDBA";
        Parametres.MotDePasse = MotDePasseServeur.PourPoste(Parametres.Serveur);
        Parametres.FichierBase = Globales.gsCheminBaseServeur;
    }

    public static string BaseSurServeur(string nom) => Path.Combine(Rep(nom), NomFichierBase);

    private static string FichierVersion => Path.Combine(Globales.RepDossier, "version.INI");

    private static string VersionActuelle => Application.ProductVersion;

    /// <summary>Vrai si la version notée dans le dossier est celle du programme.</summary>
    public static bool VerifVersion() => Outils.IniLit("VERSION", "Numero", "", FichierVersion) == VersionActuelle;

    /// <summary>Note dans le dossier la version du programme.</summary>
    public static void EcritVersion() => Outils.IniEcrit("VERSION", "Numero", VersionActuelle, FichierVersion);
}
