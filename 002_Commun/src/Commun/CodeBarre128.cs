namespace ZalriTix.Commun;

/// <summary>
/// Code-barres 128 : le motif des largeurs de barres et d'espaces, en modules, d'un texte.
/// Un texte fait seulement de chiffres, en nombre pair, est codé en jeu C (deux chiffres par
/// symbole) ; les autres en jeu B (ASCII 32 à 126).
/// </summary>
public static class CodeBarre128
{
    /// <summary>Largeurs (barre, espace, barre…) des symboles 0 à 106 ; 106 est l'arrêt avec sa barre finale.</summary>
    private static readonly string[] Symboles =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    private const int DepartB = 104, DepartC = 105, Arret = 106;

    /// <summary>Le motif du texte : un chiffre par barre ou espace (largeur en modules),
    /// départ, somme de contrôle et arrêt compris. null si le texte ne se code pas.</summary>
    public static string? Motif(string texte)
    {
        if (string.IsNullOrEmpty(texte))
            return null;

        var valeurs = new List<int>();
        if (texte.Length % 2 == 0 && texte.All(c => c is >= '0' and <= '9'))
        {
            valeurs.Add(DepartC);
            for (int i = 0; i < texte.Length; i += 2)
                valeurs.Add((texte[i] - '0') * 10 + (texte[i + 1] - '0'));
        }
        else
        {
            if (texte.Any(c => c < ' ' || c > '~'))
                return null;
            valeurs.Add(DepartB);
            valeurs.AddRange(texte.Select(c => c - ' '));
        }

        // Somme de contrôle : le départ, plus chaque valeur fois sa position, modulo 103.
        int somme = valeurs[0];
        for (int i = 1; i < valeurs.Count; i++)
            somme += valeurs[i] * i;
        valeurs.Add(somme % 103);
        valeurs.Add(Arret);

        return string.Concat(valeurs.Select(v => Symboles[v]));
    }
}
