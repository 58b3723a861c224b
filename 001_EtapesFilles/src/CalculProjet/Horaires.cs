namespace CalculProjet;

/// <summary>
/// Les horaires de travail d'une semaine : pour chaque jour, des plages
/// triées et sans chevauchement.
/// </summary>
public sealed class Horaires
{
    public static readonly DayOfWeek[] LundiAVendredi =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
        DayOfWeek.Thursday, DayOfWeek.Friday,
    ];

    /// <summary>
    /// One list per DayOfWeek value, indexed by (int)jour; Sunday is 0, so every day maps to 0..6.
    /// </summary>
    private readonly List<Plage>[] _jours =
        Enumerable.Range(0, 7).Select(_ => new List<Plage>()).ToArray();

    /// <summary>Ajoute une plage à un jour de la semaine.</summary>
    public Horaires Ajoute(DayOfWeek jour, TimeSpan debut, TimeSpan fin)
    {
        // The end may be exactly 24:00; zero-length or reversed ranges are rejected.
        if (debut < TimeSpan.Zero || fin > TimeSpan.FromHours(24) || fin <= debut)
            throw new ArgumentException($"Plage horaire invalide : {debut} - {fin}");

        var plages = _jours[(int)jour];
        // Half-open overlap test: ranges that only touch, like 08:00-12:00 and 12:00-14:00, are
        // accepted.
        if (plages.Any(p => debut < p.Fin && p.Debut < fin))
            throw new ArgumentException("Deux plages horaires se chevauchent le même jour.");

        plages.Add(new Plage(debut, fin));
        // Since ranges never overlap, sorting by start also orders the ends, which Du relies on.
        plages.Sort((a, b) => a.Debut.CompareTo(b.Debut));
        return this;
    }

    /// <summary>Ajoute la même plage à plusieurs jours de la semaine.</summary>
    public Horaires Ajoute(IEnumerable<DayOfWeek> jours, TimeSpan debut, TimeSpan fin)
    {
        // Days before a failing one keep their added range; nothing is rolled back.
        foreach (var jour in jours)
            Ajoute(jour, debut, fin);
        return this;
    }

    /// <summary>Les plages d'un jour de la semaine, dans l'ordre.</summary>
    public IReadOnlyList<Plage> Du(DayOfWeek jour) => _jours[(int)jour];

    /// <summary>Total des minutes travaillées un jour de la semaine.</summary>
    public int MinutesDu(DayOfWeek jour) => _jours[(int)jour].Sum(p => p.Minutes);

    /// <summary>Aucune plage sur toute la semaine.</summary>
    public bool Vide => _jours.All(j => j.Count == 0);

    /// <summary>Du lundi au vendredi, de 08:00 à 12:00 et de 14:00 à 18:00.</summary>
    public static Horaires Standard() =>
        new Horaires()
            .Ajoute(LundiAVendredi, TimeSpan.FromHours(8), TimeSpan.FromHours(12))
            .Ajoute(LundiAVendredi, TimeSpan.FromHours(14), TimeSpan.FromHours(18));
}
