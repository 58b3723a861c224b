using CalculProjet;
using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Bridges the database tables and the calcul types (Horaires, Calendrier, Planning). Every read
/// and write goes through Bdd.
/// </summary>
internal static class DonneesProjet
{
    // INDICE JOUR DU PLANNING <=> DayOfWeek .NET (0 = dimanche ... 6 = samedi)

    public static DayOfWeek Jour(int jour) => (DayOfWeek)(jour % 7);

    /// <summary>
    /// The stored day index runs 1 to 7, with Sunday as 7. Jour(int) maps 7 back to Sunday through
    /// % 7, so 0 and 7 both read as Sunday.
    /// </summary>
    public static int Jour(DayOfWeek jour) => jour == DayOfWeek.Sunday ? 7 : (int)jour;

    // ---- HORAIRES : vue par jour ----

    private static TimeSpan Heure(object o) => o switch
    {
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        DateTime d => d.TimeOfDay,
        _ => TimeSpan.Zero,
    };

    /// <summary>Les horaires d'un intervenant (null = horaires de l'entreprise) dans la forme du calcul.</summary>
    public static Horaires LitHoraires(long? idIntervenant)
    {
        // Rows with a null PECLEUNIK hold the company hours. Slots reach Ajoute in day order, then
        // start order.
        DataTable t = idIntervenant is null
            ? Bdd.Requete("SELECT JOUR, DEBUT, FIN FROM HORAIRE WHERE PECLEUNIK IS NULL ORDER BY JOUR, DEBUT")
            : Bdd.Requete("SELECT JOUR, DEBUT, FIN FROM HORAIRE WHERE PECLEUNIK = @I ORDER BY JOUR, DEBUT",
                          ("@I", idIntervenant.Value));
        Horaires h = new();
        foreach (DataRow r in t.Rows)
        {
            // A row that Ajoute rejects is dropped on its own, and the rest of the schedule still
            // loads. A DEBUT or FIN of an unknown type reads as midnight.
            try { h.Ajoute(Jour(Convert.ToInt32(r["JOUR"])), Heure(r["DEBUT"]), Heure(r["FIN"])); }
            catch (ArgumentException) { /* horaires corrompus : on ignore la ligne */ }
        }
        return h;
    }

    /// <summary>Le calendrier d'entreprise : horaires maison + jours de fermeture.</summary>
    public static Calendrier CalendrierEntreprise()
    {
        // Each closure becomes a pair of dates, and the time part is dropped.
        var fermetures = Bdd.Requete("SELECT DU, AU FROM FERMETURE").Rows.Cast<DataRow>()
            .Select(r => (DateOnly.FromDateTime(Convert.ToDateTime(r["DU"])),
                          DateOnly.FromDateTime(Convert.ToDateTime(r["AU"]))));
        return new Calendrier(LitHoraires(null), fermetures.ToList());
    }

    // ---- PARAMETRES ----

    /// <summary>Conflits entre projets sur intervenant commun :
    /// vrai = refus des chevauchements (défaut), faux = autorisés.</summary>
    public static bool ConflitsEntreProjets()
    {
        object o = Bdd.Valeur("SELECT FIRST 1 CONFLITSPROJETS FROM PARAMDOSSIER");
        // A missing row or a NULL value counts as refusing overlaps, and so does any nonzero
        // value.
        return o is null || o == DBNull.Value || Convert.ToInt32(o) != 0;
    }

    // ---- PLANNING : vue par projet <-> tables E / EI / N ----

    /// <summary>Le planning d'un projet ; un projet sans étape donne un planning vide.</summary>
    public static Planning ChargePlanning(long idProjet, Calendrier? entreprise = null)
        => ChargePlannings(entreprise, idProjet).FirstOrDefault()
           ?? new Planning(entreprise ?? CalendrierEntreprise(), [], null, null, idProjet);

    /// <summary>
    /// Les plannings des projets donnés ; sans projet, tous les plannings sont chargés.
    /// </summary>
    public static List<Planning> ChargePlannings(Calendrier? entreprise = null, params long[] projets)
    {
        Calendrier e = entreprise ?? CalendrierEntreprise();
        // A null or empty array drops the filter and loads every project. The same clause goes on
        // all three queries, each naming ETAPE as E, so they stay on the same projects.
        string where = projets is { Length: > 0 }
            ? " WHERE E.IDPROJET IN (" + string.Join(",", projets) + ")"
            : "";
        DataTable t = Bdd.Requete("SELECT E.IDETAPE, E.IDPROJET, E.IDGROUPE, E.TYPEETAPE, E.DEBUT, E.DUREE, E.VERROUILLEE" +
                               " FROM ETAPE E" + where);
        DataTable l = Bdd.Requete("SELECT EI.IDETAPE, EI.PECLEUNIK FROM ETAPE_PERSONNE EI"
                                + " JOIN ETAPE E ON E.IDETAPE = EI.IDETAPE" + where);
        // A step with no person row gets an empty array below.
        var parEtape = l.Rows.Cast<DataRow>()
            .GroupBy(r => Convert.ToInt64(r["IDETAPE"]))
            .ToDictionary(g => g.Key, g => g.Select(r => Convert.ToInt64(r["PECLEUNIK"])).ToArray());
        // les N d'un projet sont ceux dont l'étape APRES appartient au projet.
        DataTable liens = Bdd.Requete("SELECT N.IDAVANT, N.IDAPRES, N.DECALAGE, E.IDPROJET"
                                 + " FROM ENCHAINEMENT N JOIN ETAPE E ON E.IDETAPE = N.IDAPRES" + where);
        // These are loaded once and shared by every planning built here.
        var intervenants = IntervenantsHorairesPropres();
        // Only a project with at least one step yields a Planning. ChargePlanning builds an empty
        // one otherwise. A null DEBUT becomes today, and a null TYPEETAPE or DUREE becomes 0.
        return t.Rows.Cast<DataRow>()
            .GroupBy(r => Convert.ToInt64(r["IDPROJET"]))
            .Select(g => new Planning(
                e,
                g.Select(r => new Etape
                {
                    Id = Convert.ToInt64(r["IDETAPE"]),
                    Groupe = IdOuNull(r["IDGROUPE"]),
                    Type = (TypeEtape)Convert.ToInt32(r["TYPEETAPE"] is DBNull ? 0 : r["TYPEETAPE"]),
                    Debut = r["DEBUT"] is DBNull ? DateTime.Today : Convert.ToDateTime(r["DEBUT"]),
                    DureeMinutes = r["DUREE"] is DBNull ? 0 : Convert.ToInt32(r["DUREE"]),
                    // VERROUILLEE peut être null : on le teste avant la conversion.
                    Verrouillee = r["VERROUILLEE"] is not DBNull && Convert.ToInt32(r["VERROUILLEE"]) == 1,
                    Intervenants = parEtape.TryGetValue(Convert.ToInt64(r["IDETAPE"]), out long[]? ids) ? ids : [],
                }),
                liens.Rows.Cast<DataRow>().Where(r => Convert.ToInt64(r["IDPROJET"]) == g.Key)
                     .Select(r => new Enchainement(Convert.ToInt64(r["IDAVANT"]), Convert.ToInt64(r["IDAPRES"]),
                                                   r["DECALAGE"] is DBNull ? 0 : Convert.ToInt32(r["DECALAGE"]))),
                intervenants, g.Key))
            .ToList();
    }

    /// <summary>Les intervenants aux horaires propres, avec leurs horaires, prêts à passer au planning.</summary>
    public static List<Intervenant> IntervenantsHorairesPropres()
    {
        List<Intervenant> l = [];
        foreach (DataRow r in Bdd.Requete("SELECT PECLEUNIK FROM PERSONNE WHERE HORAIRESPROPRES = 1").Rows)
        {
            long id = Convert.ToInt64(r["PECLEUNIK"]);
            // This runs one query per person with their own hours.
            l.Add(new Intervenant(id, LitHoraires(id)));
        }
        return l;
    }

    /// <summary>Enregistre les horaires d'un intervenant (null = ceux de l'entreprise) : les
    /// anciennes lignes sont effacées, puis chaque plage de chaque jour est réécrite.</summary>
    public static void EnregistreHoraires(long? idIntervenant, Horaires? h)
    {
        // The delete runs before the null check, so a null h clears the schedule and writes
        // nothing.
        if (idIntervenant is null)
            Bdd.Execute("DELETE FROM HORAIRE WHERE PECLEUNIK IS NULL");
        else
            Bdd.Execute("DELETE FROM HORAIRE WHERE PECLEUNIK = @I", ("@I", idIntervenant.Value));
        if (h is null) return;
        // An end of 24 h is stored as 23:59:59, because a time of day has no 24:00. It reads back
        // as 23:59:59.
        foreach (DayOfWeek jour in Enum.GetValues<DayOfWeek>())
            foreach (var p in h.Du(jour))
                Bdd.Execute("INSERT INTO HORAIRE (PECLEUNIK, JOUR, DEBUT, FIN) VALUES (@I, @J, @D, @F)",
                            ("@I", idIntervenant is null ? DBNull.Value : idIntervenant.Value),
                            ("@J", Jour(jour)), ("@D", p.Debut),
                            ("@F", p.Fin == TimeSpan.FromHours(24) ? new TimeSpan(23, 59, 59) : p.Fin));
    }

    // ---- ACCES COLLABORATEUR ----

    /// <summary>L'étape appartient-elle à ce collaborateur ?</summary>
    public static bool EtapeDuCollaborateur(long idEtape, long pecleunik)
        => Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM ETAPE_PERSONNE"
           + " WHERE IDETAPE = @E AND PECLEUNIK = @P", ("@E", idEtape), ("@P", pecleunik))) > 0;

    /// <summary>
    /// Les collaborateurs avec leur groupe, les collaborateurs sans groupe en dernier.
    /// </summary>
    public static DataTable Collaborateurs()
        => Bdd.Requete("SELECT P.PECLEUNIK, P.NOMPRENOM, P.INITIALES, P.COULEUR,"
           + " COALESCE(P.RESSOURCE, 0) AS RESSOURCE,"
           + " COALESCE(G.NOM, '') AS GROUPE FROM PERSONNE P"
           + " LEFT JOIN GROUPEPERS G ON G.IDGROUPEPERS = P.IDGROUPEPERS"
           + " ORDER BY CASE WHEN G.NOM IS NULL THEN 1 ELSE 0 END, " + Bdd.Alpha("G.NOM") + ", " + Bdd.Alpha("P.NOMPRENOM"));

    // ---- FORMATS D'AFFICHAGE ----

    /// <summary>Une durée en jours (arrondie à deux décimales) ou, pour l'unité 1, en heures et minutes.</summary>
    public static string TexteDuree(int minutes, int unite, int minutesJour)
    {
        var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        if (unite == 1 || minutesJour <= 0)
        {
            // This gives hours and zero-padded minutes: 120 gives "2 h" and 90 gives "1 h 30". A
            // day length of zero or less also lands here, which avoids dividing by it.
            return minutes % 60 == 0 ? minutes / 60 + " h" : $"{minutes / 60} h {minutes % 60:00}";
        }
        // 330 minutes on a 420-minute day gives 0.79, printed "0,79 j" with the French decimal
        // comma. Trailing zeros are dropped, so 840 gives "2 j".
        decimal jours = Math.Round((decimal)minutes / minutesJour, 2);
        return jours.ToString("0.##", fr) + " j";
    }

    /// <summary>Le décalage signé : signe +/- puis la valeur absolue, en jours si elle tombe
    /// sur un nombre entier de jours, sinon en heures.</summary>
    public static string TexteDecalage(int minutes, int minutesJour = MinutesJourDecalage)
    {
        int abs = Math.Abs(minutes);
        // Whole days show in days and anything else in hours: -2880 gives "-2 j", 90 gives "+1 h
        // 30", and 0 gives "+0 j".
        return (minutes < 0 ? "-" : "+") + TexteDuree(abs, abs % MinutesJourDecalage == 0 ? 0 : 1, MinutesJourDecalage);
    }

    /// <summary>Le 24 h du décalage : affichage, calcul et enregistrement s'y tiennent.</summary>
    public const int MinutesJourDecalage = 1440;

    /// <summary>Enregistre en une transaction les étapes déplacées et les décalages modifiés.</summary>
    public static void Enregistre(ResultatDeplacement r)
    {
        // A null or empty result returns before any transaction is opened.
        if (r is null || (r.Changements.Count == 0 && r.Decalages.Count == 0)) return;
        Bdd.TransactionDebut();
        try
        {
            foreach (var (id, (debut, minutes)) in r.Changements)
                Bdd.Execute("UPDATE ETAPE SET DEBUT = @D, DUREE = @M WHERE IDETAPE = @I",
                            ("@D", debut), ("@M", minutes), ("@I", id));
            foreach (var ((avant, apres), minutes) in r.Decalages)
                Bdd.Execute("UPDATE ENCHAINEMENT SET DECALAGE = @D WHERE IDAVANT = @A AND IDAPRES = @B",
                            ("@D", minutes), ("@A", avant), ("@B", apres));
            Bdd.TransactionFin();
        }
        catch
        {
            // The rollback undoes the updates already run, then the error propagates.
            Bdd.TransactionAnnule(); throw;
        }
    }

    internal static long? IdOuNull(object? o) => o is null or DBNull ? null : Convert.ToInt64(o);
}
