using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Terme d'« affaire » du dossier, mis en forme pour les étiquettes (minuscule initiale en cours de phrase,
/// majuscule aux libellés), avec la largeur minimale des colonnes qui le contiennent et son enregistrement
/// dans la base.
/// </summary>
public static class TermeAffaire {
    public const string Defaut = "Affaire";
    public const int LongueurMaxi = 40;

    private static string? _terme;
    private static string? _base;

    /// <summary>Terme du dossier actif, relu au changement de base.</summary>
    public static string Nom {
        get {
            string b = Parametres.FichierBase;
            // Cached per base file; opening another base rereads the term.
            if (_terme == null || _base != b) { _base = b; _terme = Lit(); }
            return _terme;
        }
    }

    /// <summary>Minuscule initiale, sauf pour un sigle.</summary>
    public static string Min { get { string n = Nom; return n.Length > 1 && char.IsUpper(n[1]) ? n : char.ToLower(n[0]) + n[1..]; } }

    /// <summary>Largeur minimale pour le terme à l'intitulé de la colonne libellé.</summary>
    public static int LargeurLibelle(int mini) => Math.Max(mini, TextRenderer.MeasureText(Nom, Theme.Police).Width + 8);

    /// <summary>Terme inscrit dans le dossier ; vide s'il est absent ou illisible.</summary>
    public static string Saisi() {
        // Reads only the lowest-id row; any failure gives an empty string, which Lit replaces with
        // Defaut.
        try { return Convert.ToString(Bdd.Valeur("SELECT FIRST 1 TERMEAFFAIRE FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER"))?.Trim() ?? ""; }
        catch (Exception) { return ""; }
    }

    private static string Lit() {
        string v = Saisi();
        // Keeps Nom non-empty, which Min needs to read n[0]; "dossier" becomes "Dossier".
        return v != "" ? char.ToUpper(v[0]) + v[1..] : Defaut;
    }

    /// <summary>Inscrit le terme dans le dossier, rafraîchit aussitôt le cache.</summary>
    public static void Enregistre(string terme) {
        terme = (terme ?? "").Trim();
        // A 45-character entry keeps its first 40.
        if (terme.Length > LongueurMaxi) terme = terme[..LongueurMaxi];
        // With no row yet one is inserted; otherwise every row gets the term.
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMDOSSIER")) == 0)
            Bdd.Execute("INSERT INTO PARAMDOSSIER (TERMEAFFAIRE) VALUES (@T)", ("@T", terme));
        else Bdd.Execute("UPDATE PARAMDOSSIER SET TERMEAFFAIRE = @T", ("@T", terme));
        // The next Nom read goes back to the base.
        _terme = null;
    }
}
