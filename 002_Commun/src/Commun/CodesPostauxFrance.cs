using System.Globalization;
using System.Text;
using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>
/// Recherche croisee code postal / ville.
/// Liste des codes postaux embarquee en ressource : une ligne par couple code postal, tabulation, ville.
/// </summary>
public static class CodesPostauxFrance
{
    private static readonly Lazy<List<(string Cp, string Ville)>> _liste = new(Charge);

    private static List<(string Cp, string Ville)> Charge()
    {
        var liste = new List<(string, string)>(36000);
        using (var flux = typeof(CodesPostauxFrance).Assembly.GetManifestResourceStream("CodesPostaux.txt.gz"))
        {
            // If the resource is absent, the list stays empty and every search returns nothing.
            if (flux == null) return liste;
            using (var gz = new System.IO.Compression.GZipStream(flux, System.IO.Compression.CompressionMode.Decompress))
            using (var lecteur = new StreamReader(gz, Encoding.UTF8))
            {
                string ligne;
                while ((ligne = lecteur.ReadLine()) != null)
                {
                    int p = ligne.IndexOf('\t');
                    // Lines with no tab, or with a tab in first position, are skipped.
                    if (p > 0) liste.Add((ligne.Substring(0, p), ligne.Substring(p + 1)));
                }
            }
        }
        return liste;
    }

    /// <summary>Retire accents/tirets/apostrophes et met en majuscules pour comparer.</summary>
    private static string Normalise(string s)
    {
        var sb = new StringBuilder();
        string t = (s ?? "").Normalize(NormalizationForm.FormD);
        foreach (char c in t)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // The padding spaces let " ST " and " STE " match at the start or end of the name. For
        // example, "St-Étienne" becomes "SAINT ETIENNE".
        string r = " " + sb.ToString().ToUpperInvariant().Replace('-', ' ').Replace('\'', ' ').Replace('’', ' ') + " ";
        while (r.Contains("  ")) r = r.Replace("  ", " ");
        r = r.Replace(" STE ", " SAINTE ").Replace(" ST ", " SAINT ");
        return r.Trim();
    }

    /// <summary>Communes dont le CP commence par le texte tape (espaces ignores).</summary>
    public static List<(string Cp, string Ville)> RechercherVille(string cp)
    {
        // Spaces are ignored, so "75 001" matches "75001". An empty entry matches every commune.
        string c = (cp ?? "").Replace(" ", "");
        return _liste.Value.Where(x => x.Cp.StartsWith(c, StringComparison.Ordinal)).ToList();
    }

    /// <summary>Communes dont le nom commence par le texte tape.</summary>
    public static List<(string Cp, string Ville)> RechercherCodePostal(string ville)
    {
        string v = Normalise(ville);
        // An empty normalised name returns the whole list. Each commune name is normalised again
        // on every call.
        return _liste.Value.Where(x => v == "" || Normalise(x.Ville).StartsWith(v, StringComparison.Ordinal)).ToList();
    }

    /// <summary>Renseigne les deux champs : une seule commune, ou choix parmi plusieurs.</summary>
    public static bool Recherche(IWin32Window parent, ChampSaisie codePostal, ChampSaisie ville, bool parCodePostal)
    {
        var res = parCodePostal ? RechercherVille(codePostal.Valeur) : RechercherCodePostal(ville.Valeur);
        // When nothing matches, both fields are left unchanged.
        if (res.Count == 0) return false;
        (string Cp, string Ville) choix;
        if (res.Count == 1) choix = res[0];
        else
        {
            using (var f = new Fen_ChoixVille(res))
            {
                // Cancelling the choice leaves both fields unchanged.
                if (f.ShowDialog(parent) != DialogResult.OK) return false;
                choix = f.Choix;
            }
        }
        // Both fields are overwritten, including the one the user typed.
        codePostal.Valeur = choix.Cp;
        ville.Valeur = choix.Ville;
        return true;
    }
}
