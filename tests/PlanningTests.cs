/*
 * Checks how Planning computes end dates, group date spans, moves of chained steps, earliest
 * starts, cycle checks and per-worker conflicts. Each test builds its own Planning from Etape
 * values on one shared standard calendar with no closures, then asserts on results worked out by
 * hand. Moves come in two stages: Deplace returns a result, and only Applique writes it into the
 * planning.
 */
using CalculProjet;
using Xunit;

namespace Tests;

/// <summary>Le planning d'un projet, construit comme DonneesProjet.ChargePlanning et Fiche_Etape.</summary>
public class PlanningTests
{
    /// <summary>
    /// Standard working hours with an empty closure list, so only the weekly hours move dates off
    /// nights and weekends.
    /// </summary>
    private static readonly Calendrier Cal = new(Horaires.Standard(), []);
    /// <summary>
    /// With day 2 a Monday, days 2 to 6 run Monday to Friday, 7 and 8 are the weekend, and 9 is the
    /// next Monday.
    /// </summary>
    private static DateTime T(int jour, int h, int m = 0) => new(2026, 3, jour, h, m, 0); // lundi 2 mars 2026

    /// <summary>
    /// Defaults give a plain, ungrouped, unlocked step, and a null worker list becomes an empty
    /// array.
    /// </summary>
    private static Etape E(long id, DateTime debut, int minutes, TypeEtape type = TypeEtape.Etape,
                           long? groupe = null, bool verrou = false, long[]? qui = null)
        => new() { Id = id, Debut = debut, DureeMinutes = minutes, Type = type, Groupe = groupe, Verrouillee = verrou, Intervenants = qui ?? [] };

    [Fact]
    public void Fin_du_projet_et_dates_des_groupes_sous_groupes_compris()
    {
        // Group 1 holds step 3 and sub-group 2, which holds step 4 and key date 5, so the span of
        // group 1 also takes in sub-group 2's children.
        var pl = new Planning(Cal, [
            E(1, T(2, 8), 0, TypeEtape.Groupe),
            E(2, T(2, 8), 0, TypeEtape.Groupe, groupe: 1),
            E(3, T(3, 8), 480, groupe: 1),
            E(4, T(6, 17), 120, groupe: 2),                  // vendredi 17:00 -> lundi 9:00
            E(5, T(2, 10), 0, TypeEtape.DateCle, groupe: 2),
            E(6, T(20, 8), 0, TypeEtape.Groupe)], null, null, 1); // groupe vide
        // The span starts at key date 5 (Monday 10:00), not at the group's own start. It ends when
        // step 4 ends: 60 minutes on Friday up to 18:00, then 60 on Monday gives 9:00.
        Assert.Equal((T(2, 10), T(9, 9)), pl.DatesGroupe(1));
        Assert.Equal(T(9, 9), pl.Fin(1));
        // An empty group has no span, yet Fin still returns its own start.
        Assert.Null(pl.DatesGroupe(6));
        Assert.Equal(T(20, 8), pl.Fin(6));
        // Un jalon est une date-clé, pas un sous-groupe : il compte dans les dates de son groupe.
        Assert.Equal((T(12, 8), T(12, 8)), new Planning(Cal, [E(7, T(2, 8), 0, TypeEtape.Groupe), E(8, T(12, 8), 0, TypeEtape.DateCle, groupe: 7)], null, null, 1).DatesGroupe(7));
        // « Fin prévue » de Fen_Demarrage.
        Assert.Equal(T(9, 9), pl.Etapes.Where(e => e.Type != TypeEtape.Groupe).Max(e => pl.Fin(e.Id)));
    }

    [Fact]
    public void Deplace_fait_suivre_les_enchainees_garde_la_verrouillee_et_n_applique_qu_apres_validation()
    {
        // Step 3 is locked, and the link from 1 to 4 has a negative offset of 120 minutes.
        var pl = new Planning(Cal, [E(1, T(2, 8), 240), E(2, T(2, 14), 240), E(3, T(3, 8), 240, verrou: true), E(4, T(2, 14), 60)],
                              [new Enchainement(1, 2), new Enchainement(2, 3), new Enchainement(1, 4, -120)], null, 1);
        var suivantes = pl.EnchaineesApres(1);
        Assert.Equal(new[] { 2L, 4L }, suivantes);
        // Step 1 now ends at 18:00. Step 2 starts at that end, which rolls to Tuesday 8:00, while
        // step 4 starts 120 working minutes earlier, at 16:00.
        var r = pl.Deplace(1, T(2, 14), 240, suivantes);
        Assert.Equal(new[] { 1L, 2L, 4L }, r.Changements.Keys.OrderBy(x => x));
        Assert.Equal((T(3, 8), 240), r.Changements[2]);        // lundi 18:00 -> mardi 8:00
        Assert.Equal((T(2, 16), 60), r.Changements[4]);        // décalage négatif : chevauche
        // Locked step 3 does not move; its incoming link is reported as an overlap instead.
        Assert.Equal(new Enchainement(2, 3), Assert.Single(r.ChevauchementsVerrouillees));
        // Deplace leaves the planning unchanged until Applique is called.
        Assert.Equal(T(2, 14), pl[2].Debut);
        pl.Applique(r);
        Assert.Equal(T(3, 8), pl[2].Debut);
        // Moving a locked step throws.
        Assert.Throws<InvalidOperationException>(() => pl.Deplace(3, T(4, 8), 240));
    }

    [Fact]
    public void Deplace_en_decalages_reels_reecrit_le_decalage_et_pousse_celles_qui_demarraient_pendant()
    {
        var pl = new Planning(Cal, [E(1, T(2, 8), 240), E(2, T(2, 14), 240), E(3, T(2, 15), 60)],
                              [new Enchainement(1, 2)], null, 1);
        // Step 3 starts at 15:00, inside step 2's span from 14:00 to 18:00.
        Assert.Equal(new[] { 3L }, pl.DemarraientPendant(2));
        // With real offsets, the link from 1 to 2 gets a new offset instead of step 2 being pulled
        // back. Step 3 keeps its one-hour gap after step 2's start, so it lands on Tuesday 9:00.
        var r = pl.Deplace(2, T(3, 8), 240, [], [3], true);
        Assert.Equal(360, r.Decalages[(1, 2)]);                // lundi 12:00 -> 18:00 : la nuit ne compte pas
        Assert.Equal((T(3, 9), 60), r.Changements[3]);
        // Étirée d'une heure : celles qui démarraient pendant suivent sa fin.
        Assert.Equal((T(2, 16), 60), pl.Deplace(2, T(2, 14), 300, [], [3]).Changements[3]);
        pl.Applique(r);
        // Applique writes the recomputed offset back into the link.
        Assert.Equal(360, pl.Enchainements.Single().DecalageMinutes);
    }

    [Fact]
    public void DebutAuPlusTot_prend_la_derniere_fin_decalee_et_CreeraitBoucle_refuse_les_cycles()
    {
        var pl = new Planning(Cal, [E(1, T(2, 8), 240), E(2, T(2, 14), 240), E(3, T(9, 8), 60), E(4, T(9, 8), 0, TypeEtape.DateCle)],
                              [new Enchainement(1, 3, 1440), new Enchainement(2, 3, -60), new Enchainement(3, 4, 600)], null, 1);
        // The result is the latest of the two predecessor candidates; the 1440-minute offset from
        // step 1 is the one that wins.
        Assert.Equal(T(3, 14), pl.DebutAuPlusTot(3));   // mardi 12:00, calé sur le travail
        Assert.Equal(T(9, 19), pl.DebutAuPlusTot(4));   // une date-clé n'est pas calée
        // A step with no incoming link has no earliest start.
        Assert.Null(pl.DebutAuPlusTot(1));
        // A link from 4 to 1 would close the path 1→3→4→1.
        Assert.True(pl.CreeraitBoucle(4, 1));
        Assert.True(pl.CreeraitBoucle(3, 3));
        // A link from 1 to 4 follows the existing direction, so it makes no cycle.
        Assert.False(pl.CreeraitBoucle(1, 4));
    }

    [Fact]
    public void Conflits_par_intervenant_sur_ses_horaires_propres_et_entre_projets()
    {
        // This worker's own hours are weekday mornings, 8:00 to 12:00.
        var matins = new Horaires().Ajoute(Horaires.LundiAVendredi, TimeSpan.FromHours(8), TimeSpan.FromHours(12));
        Intervenant[] propres = [new Intervenant(7, matins)];
        // Step 1 takes 240 minutes on Monday and 240 on Tuesday, so it ends at noon on Tuesday.
        var p1 = new Planning(Cal, [
            E(1, T(2, 8), 480, qui: [7]),       // matins seuls : finit mardi 12:00
            E(2, T(3, 8), 60, qui: [7, 8]),     // deux intervenants : horaires de l'entreprise
            E(3, T(3, 12), 60, qui: [7])], null, propres, 1);
        // A second project, number 2, whose worker 8 is also on step 2 of project 1.
        var p2 = new Planning(Cal, [E(9, T(3, 8, 30), 60, qui: [8])], null, propres, 2);
        Assert.Equal(T(3, 12), p1.Fin(1));
        var conflits = Planning.Conflits(new[] { p1, p2 }.SelectMany(p => p.Occupations()))
                               .Select(c => (c.Item1.Intervenant, c.Item1.Etape, c.Item2.Etape));
        // Step 3 starts exactly when step 1 ends, so no conflict is reported for it.
        Assert.Equal(new[] { (7L, 1L, 2L), (8L, 2L, 9L) }, conflits);
    }
}
