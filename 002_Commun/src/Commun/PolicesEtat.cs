namespace ZalriTix.Commun;

/// <summary>
/// Polices des états : les fichiers qu'Impression.Prepare enregistre (pris dans le dossier des
/// polices de Windows quand ils y sont), et l'interligne de chaque police, en multiple de sa taille.
/// </summary>
public static class PolicesEtat
{
    /// <summary>Une police d'état : son nom et son interligne.</summary>
    public sealed record Police(string Nom, float Interligne);

    /// <summary>Les fichiers des polices des états (normal, gras, italique, gras italique).</summary>
    public static readonly string[] Fichiers =
    {
        "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf",
        "times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf",
        "cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf",
        "tahoma.ttf", "tahomabd.ttf",
        "verdana.ttf", "verdanab.ttf", "verdanai.ttf", "verdanaz.ttf",
    };

    /// <summary>Interligne des polices connues (montée + descente de la police) ; les autres prennent celui d'Arial.</summary>
    private static readonly Dictionary<string, Police> Connues = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial"] = new("Arial", 1.125f),                 // celui des blocs (BlocEtat.Interligne)
        ["Times New Roman"] = new("Times New Roman", 1.107f),
        ["Courier New"] = new("Courier New", 1.133f),
        ["Tahoma"] = new("Tahoma", 1.207f),
        ["Verdana"] = new("Verdana", 1.215f),
    };

    /// <summary>La police d'état du nom donné (Arial si le nom est vide ou inconnu).</summary>
    public static Police De(string? nom)
        => Connues.TryGetValue(nom ?? "", out var p) ? p : Connues["Arial"];
}
