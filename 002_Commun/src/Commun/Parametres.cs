namespace ZalriTix.Commun;

/// <summary>
/// Paramètres de connexion à la base et réglages propres au poste, lus dans connexion.ini, à côté du programme.
/// La base du dossier ouvert (<see cref="FichierBase"/>) et, en client/serveur, le serveur et son mot de passe
/// sont posés ensuite par Dossiers.
/// </summary>
public static class Parametres
{
    /// <summary>Valeur du mot de passe tant qu'il n'a pas été indiqué dans connexion.ini.</summary>
    private const string MotDePasseAIndiquer = "METTRE_MOT_DE_PASSE_ICI";

    /// <summary>Le fichier connexion.ini, à côté du programme.</summary>
    public static string Fichier => Path.Combine(AppContext.BaseDirectory, "connexion.ini");

    /// <summary>Serveur Firebird (base locale sans Firebird embarqué, ou client/serveur).</summary>
    public static string Serveur { get; set; } = "localhost";

    public static int Port { get; set; } = 3110;

    public static string Utilisateur { get; set; } = "SYSDBA";

    public static string MotDePasse { get; set; } = "";

    /// <summary>La base du dossier ouvert : fichier local ou chemin sur le serveur.</summary>
    public static string FichierBase { get; set; } = "";

    /// <summary>Le dossier des images du thème (IA_*.png).</summary>
    public static string DossierImages { get; set; } = Path.Combine(AppContext.BaseDirectory, "Images");

    /// <summary>Vrai si ce poste n'affiche jamais le clavier virtuel.</summary>
    public static bool NePasUtiliserClavierVirtuel { get; set; }

    /// <summary>
    /// Lit connexion.ini. Absent, il est posé avec les valeurs par défaut et le mot de passe à indiquer.
    /// </summary>
    public static void Charger()
    {
        string f = Fichier;
        if (!File.Exists(f))
        {
            try
            {
                Outils.IniEcrit("FIREBIRD", "SERVEUR", Serveur, f);
                Outils.IniEcrit("FIREBIRD", "PORT", Port.ToString(), f);
                Outils.IniEcrit("FIREBIRD", "LOGIN", Utilisateur, f);
                Outils.IniEcrit("FIREBIRD", "MDP", MotDePasseAIndiquer, f);
            }
            catch (Exception) { /* dossier du programme en lecture seule : les valeurs par défaut restent */ }
        }
        Serveur = Outils.IniLit("FIREBIRD", "SERVEUR", Serveur, f);
        if (int.TryParse(Outils.IniLit("FIREBIRD", "PORT", Port.ToString(), f), out int port) && port > 0) Port = port;
        Utilisateur = Outils.IniLit("FIREBIRD", "LOGIN", Utilisateur, f);
        MotDePasse = Outils.IniLit("FIREBIRD", "MDP", MotDePasse, f);
        DossierImages = Outils.IniLit("POSTE", "IMAGES", DossierImages, f);
        NePasUtiliserClavierVirtuel = Outils.IniLit("POSTE", "NEPASUTILISERCLAVIERVIRTUEL", "0", f) == "1";
    }
}
