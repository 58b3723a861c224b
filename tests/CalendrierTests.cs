/*
 * Checks the working-time calendar built from the standard hours plus closed day ranges: moving to
 * the next working instant, adding or removing working minutes, signed minute counts, and French
 * public holidays used as one-day closures.
 */
using CalculProjet;
using Xunit;

namespace Tests;

/// <summary>Le temps de travail, tel que DonneesProjet et Fiche_Etape le calculent.</summary>
public class CalendrierTests
{
    private static Calendrier Entreprise(params (DateOnly, DateOnly)[] fermetures) => new(Horaires.Standard(), fermetures);
    /// <summary>
    /// The day is a day of March 2026, so T(5, 11) is Thursday 5 March at 11:00 and 9 March is the
    /// closed Monday.
    /// </summary>
    private static DateTime T(int jour, int h, int m = 0) => new(2026, 3, jour, h, m, 0); // lundi 2 mars 2026
    private static readonly (DateOnly, DateOnly) LundiFerme = (new DateOnly(2026, 3, 9), new DateOnly(2026, 3, 9));

    [Fact]
    public void ProchainTravail_saute_la_pause_et_le_weekend()
    {
        var c = Entreprise();
        Assert.Equal(new DateTime(2026, 12, 10, 14, 0, 0), c.ProchainTravail(new DateTime(2026, 12, 10, 12, 30, 0)));
        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0), c.ProchainTravail(new DateTime(2026, 12, 11, 18, 0, 0)));
    }

    [Fact]
    public void Ajoute_avance_et_recule_par_la_pause_le_weekend_et_les_jours_fermes()
    {
        var c = Entreprise(LundiFerme);
        // 90 minutes from 11:00 are 60 minutes until the 12:00 break, then 30 minutes after the
        // 14:00 restart, which gives 14:30.
        Assert.Equal(T(5, 14, 30), c.Ajoute(T(5, 11), 90));
        Assert.Equal(T(5, 11), c.Ajoute(T(5, 14, 30), -90));
        // One hour until Friday 18:00, then the weekend and the closed Monday are skipped, then
        // one hour from Tuesday 8:00.
        Assert.Equal(T(10, 9), c.Ajoute(T(6, 17), 120));   // vendredi 17:00 -> mardi 9:00
        Assert.Equal(T(6, 17), c.Ajoute(T(10, 9), -120));
    }

    [Fact]
    public void MinutesEntre_ne_compte_que_le_travail_et_se_signe()
    {
        var c = Entreprise(LundiFerme);
        Assert.Equal(120, c.MinutesEntre(T(6, 17), T(10, 9)));
        // Reversed bounds give a negative count: 11:00-12:00 and 14:00-15:00 make 120 working
        // minutes.
        Assert.Equal(-120, c.MinutesEntre(T(5, 15), T(5, 11)));
    }

    [Fact]
    public void JoursFeries_France_suit_Paques_et_ferme_le_calendrier()
    {
        var feries = JoursFeries.France(2026); // Pâques : dimanche 5 avril 2026
        Assert.Equal(11, feries.Count);
        Assert.Contains((new DateOnly(2026, 4, 6), "Lundi de Pâques"), feries);
        Assert.Contains((new DateOnly(2026, 5, 14), "Ascension"), feries);
        Assert.Contains((new DateOnly(2026, 5, 25), "Lundi de Pentecôte"), feries);
        // Fen_HorairesFermetures les enregistre comme jours fermés (DU = AU).
        var c = Entreprise(feries.Select(f => (f.jour, f.jour)).ToArray());
        // Ascension is closed, so 9:00 that Thursday moves to Friday 8:00.
        Assert.Equal(new DateTime(2026, 5, 15, 8, 0, 0), c.ProchainTravail(new DateTime(2026, 5, 14, 9, 0, 0)));
    }
}
