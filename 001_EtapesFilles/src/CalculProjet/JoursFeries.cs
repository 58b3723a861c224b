namespace CalculProjet;

/// <summary>
/// Jours de fermeture classiques, utilisables comme fermetures :
/// Pâques et les jours fériés français.
/// </summary>
public static class JoursFeries
{
    /// <summary>
    /// Date de Pâques d'une année (algorithme de Meeus/Jones/Butcher,
    /// calcul grégorien).
    /// </summary>
    public static DateOnly Paques(int annee)
    {
        int a = annee % 19, b = annee / 100, c = annee % 100;
        int d = b / 4, e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        // The same sum gives the month by integer division (3 for March, 4 for April) and the day
        // by remainder plus one.
        int mois = (h + l - 7 * m + 114) / 31;
        int jour = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(annee, mois, jour);
    }

    /// <summary>Jours fériés français pour une année.</summary>
    public static List<(DateOnly jour, string nom)> France(int annee)
    {
        // Easter itself is not listed; movable holidays are offsets from it: +1 Monday, +39
        // Ascension, +50 Pentecost Monday.
        var paques = Paques(annee);
        return [
            (new DateOnly(annee, 1, 1), "Jour de l'an"),
            (paques.AddDays(1), "Lundi de Pâques"),
            (new DateOnly(annee, 5, 1), "Fête du travail"),
            (new DateOnly(annee, 5, 8), "Victoire 1945"),
            (paques.AddDays(39), "Ascension"),
            (paques.AddDays(50), "Lundi de Pentecôte"),
            (new DateOnly(annee, 7, 14), "Fête nationale"),
            (new DateOnly(annee, 8, 15), "Assomption"),
            (new DateOnly(annee, 11, 1), "Toussaint"),
            (new DateOnly(annee, 11, 11), "Armistice 1918"),
            (new DateOnly(annee, 12, 25), "Noël"),
        ];
    }
}
