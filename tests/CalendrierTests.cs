using CalculProjet;
using Xunit;

namespace Tests;

/// <summary>Le temps de travail, tel que DonneesProjet et Fiche_Etape le calculent.</summary>
public class CalendrierTests
{
    private static Calendrier Entreprise(params (DateOnly, DateOnly)[] fermetures) => new(Horaires.Standard(), fermetures);

    [Fact]
    public void ProchainTravail_saute_la_pause_et_le_weekend()
    {
        var c = Entreprise();
        Assert.Equal(new DateTime(2026, 12, 10, 14, 0, 0), c.ProchainTravail(new DateTime(2026, 12, 10, 12, 30, 0)));
        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0), c.ProchainTravail(new DateTime(2026, 12, 11, 18, 0, 0)));
    }
}
