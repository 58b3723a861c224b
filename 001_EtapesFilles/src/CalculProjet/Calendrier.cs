namespace CalculProjet;

/// <summary>
/// Gère ce qui compte comme du temps de travail : les horaires de la semaine
/// et les jours de fermeture (congés, jours fériés...).
///
/// Une fois créé, un Calendrier ne bouge plus. Les opérations "prochain
/// travail", "ajoute une durée" et "durée écoulée" se font en parcourant les
/// plages de chaque jour.
/// </summary>
public sealed class Calendrier
{
    /// <summary>
    /// Borne des recherches jour par jour : 20 ans de travail.
    /// Atteinte seulement si les horaires n'ont aucune plage.
    /// </summary>
    private const int JoursMaxi = 366 * 20;

    /// <summary>
    /// This set is shared with every calendar made by AvecHoraires. Only the public constructor
    /// fills it, so it must not change afterwards.
    /// </summary>
    private readonly HashSet<DateOnly> _fermes;

    /// <summary>Les horaires de travail, par jour de semaine.</summary>
    public Horaires Horaires { get; }

    public Calendrier(Horaires horaires,
        IEnumerable<(DateOnly du, DateOnly au)>? fermetures = null)
        : this(horaires, new HashSet<DateOnly>())
    {
        // Each closure period is expanded to single days, both ends included. Overlapping periods
        // collapse in the set, and a period with du after au adds no day.
        AjouteFermetures(fermetures);
    }

    /// <summary>Reconstruction entre deux instances.</summary>
    private Calendrier(Horaires horaires, HashSet<DateOnly> fermes)
    {
        Horaires = horaires ?? throw new ArgumentNullException(nameof(horaires));
        _fermes = fermes;
    }

    private void AjouteFermetures(IEnumerable<(DateOnly du, DateOnly au)>? fermetures)
    {
        if (fermetures is null) return;
        foreach (var p in fermetures)
            for (var d = p.du; d <= p.au; d = d.AddDays(1))
                _fermes.Add(d);
    }

    /// <summary>Un calendrier historisé : mêmes fermetures, autres horaires.</summary>
    public Calendrier AvecHoraires(Horaires horaires) => new(horaires, _fermes);

    /// <summary>
    /// Le jour est-il fermé ? Sans effet s'il n'a pas d'heures travaillées
    /// de toute façon.
    /// </summary>
    public bool JourFerme(DateOnly jour) => _fermes.Contains(jour);

    /// <summary>
    /// Le jour est-il un jour de travail ? C'est-à-dire : pas fermé <b>et</b>
    /// au moins une plage horaire ce jour là dans <see cref="Horaires"/>.
    /// </summary>
    public bool JourTravaille(DateOnly jour) =>
        !_fermes.Contains(jour) && Horaires.Du(jour.DayOfWeek).Count > 0;

    /// <summary>
    /// Minutes d'un jour ouvré type. Si les horaires sont variés selon
    /// les jours, on prend le plus fréquent, en cas d'égalité le plus long.
    /// </summary>
    public int MinutesJour
    {
        get
        {
            // Weekdays with no working minutes are left out. Example: Mon–Thu 480 and Fri 420
            // gives 480. Mon–Tue 480 and Wed–Thu 420 ties at two each, and the longer 480 wins.
            var minutes = Enum.GetValues<DayOfWeek>()
                    .Select(Horaires.MinutesDu)
                    .Where(m => m > 0)
                    .ToList();
            // With no working weekday at all, a working day counts as 0 minutes.
            if (minutes.Count == 0) return 0;

            return minutes
                .GroupBy(m => m)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Key)
                .First().Key;
        }
    }

    // ----------------------------------------------------------------------
    //   Opérations de base : instant <-> temps de travail
    // ----------------------------------------------------------------------

    private static DateOnly Jour(DateTime t) => DateOnly.FromDateTime(t);
    /// <summary>
    /// The day at midnight plus the time-of-day offset of a plage.
    /// </summary>
    private static DateTime A(DateOnly jour, TimeSpan heure) => jour.ToDateTime(TimeOnly.MinValue) + heure;

    private Exception PasDeTravail() => new InvalidOperationException(
        "Aucune heure travaillée trouvée : vérifiez les horaires et les jours fermés.");

    /// <summary>
    /// Le premier instant <paramref name="t"/> ou plus où on peut travailler.
    /// Donne <paramref name="t"/> s'il tombe déjà en plein travail.
    /// </summary>
    public DateTime ProchainTravail(DateTime t)
    {
        var jour = Jour(t);
        // The scan is capped at JoursMaxi days, so horaires with no plage, or everything closed,
        // throw instead of looping forever.
        for (int k = 0; k < JoursMaxi; k++, jour = jour.AddDays(1))
        {
            if (!JourTravaille(jour)) continue;
            foreach (var p in Horaires.Du(jour.DayOfWeek))
            {
                var (debut, fin) = (A(jour, p.Debut), A(jour, p.Fin));
                // Plages are taken in the order Horaires.Du gives them, and the first one ending
                // after t wins. Inside a plage t is kept; before it, the plage start is returned.
                if (fin > t) return debut > t ? debut : t;
            }
        }
        throw PasDeTravail();
    }

    /// <summary>
    /// Ajoute (ou retire) une durée à un instant. Un nombre négatif de
    /// minutes remonte le temps de travail.
    /// </summary>
    public DateTime Ajoute(DateTime t, int minutes)
    {
        // Zero minutes returns t as it is, even outside working hours.
        if (minutes == 0) return t;
        return minutes < 0 ? Recule(t, -minutes) : Avance(t, minutes);
    }

    private DateTime Avance(DateTime t, int reste)
    {
        var jour = Jour(t);
        for (int k = 0; k < JoursMaxi; k++, jour = jour.AddDays(1))
        {
            if (!JourTravaille(jour)) continue;
            foreach (var p in Horaires.Du(jour.DayOfWeek))
            {
                var (debut, fin) = (A(jour, p.Debut), A(jour, p.Fin));
                // Plages already over are skipped. A plage that contains t only offers what is
                // left after t.
                if (fin <= t) continue;
                var ici = debut > t ? debut : t;
                // Example: t 10:00, plage 08:00–12:00, 150 minutes. dispo is 120, and the
                // remaining 30 come from the next plage.
                int dispo = (int)(fin - ici).TotalMinutes;
                // When reste equals dispo exactly, the result is the plage end, not the start of
                // the next plage.
                if (reste <= dispo) return ici.AddMinutes(reste);
                reste -= dispo;
            }
        }
        throw PasDeTravail();
    }

    private DateTime Recule(DateTime t, int reste)
    {
        var jour = Jour(t);
        for (int k = 0; k < JoursMaxi; k++, jour = jour.AddDays(-1))
        {
            if (!JourTravaille(jour)) continue;
            var plages = Horaires.Du(jour.DayOfWeek);
            // Going backwards, the plages of the day are read from last to first.
            for (int i = plages.Count - 1; i >= 0; i--)
            {
                var (debut, fin) = (A(jour, plages[i].Debut), A(jour, plages[i].Fin));
                if (debut >= t) continue;
                var ici = fin < t ? fin : t;
                int dispo = (int)(ici - debut).TotalMinutes;
                // Mirror of Avance: when reste equals dispo, the result is the plage start.
                if (reste <= dispo) return ici.AddMinutes(-reste);
                reste -= dispo;
            }
        }
        throw PasDeTravail();
    }

    /// <summary>
    /// Minutes de travail écoulées entre deux instants. Renvoie une durée
    /// négative si <paramref name="b"/> précède <paramref name="a"/>.
    /// </summary>
    public int MinutesEntre(DateTime a, DateTime b)
    {
        // Swapping the arguments keeps the result antisymmetric: MinutesEntre(a, b) ==
        // -MinutesEntre(b, a).
        if (b < a) return -MinutesEntre(b, a);
        int total = 0;
        // Every calendar day from a's day to b's day is visited. Each plage is clipped to [a, b],
        // so partial first and last days count only their overlap.
        for (var jour = Jour(a); jour <= Jour(b); jour = jour.AddDays(1))
        {
            if (!JourTravaille(jour)) continue;
            foreach (var p in Horaires.Du(jour.DayOfWeek))
            {
                var (debut, fin) = (A(jour, p.Debut), A(jour, p.Fin));
                var lo = debut > a ? debut : a;
                var hi = fin < b ? fin : b;
                if (hi > lo) total += (int)(hi - lo).TotalMinutes;
            }
        }
        return total;
    }

    /// <summary>Instant de fin d'une tâche démarrant à <paramref name="debut"/>.</summary>
    public DateTime Fin(DateTime debut, int duree) =>
        duree <= 0 ? debut : Avance(ProchainTravail(debut), duree);
}
