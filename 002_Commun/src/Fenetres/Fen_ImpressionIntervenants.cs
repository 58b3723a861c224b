/*
 * Builds the printable step schedule for one chosen collaborator or for every collaborator over
 * the period held by the base print window. The constructor fills a drop-down whose entry 0 means
 * everyone and whose entry i+1 is the i-th collaborator, so the selected index always maps back to
 * the list by subtracting one. Document then filters the loaded step bars per collaborator, shapes
 * them into rows and hands the groups to the PDF report, returning null with no document when the
 * period or the data gives nothing to print.
 */
using CalculProjet;
using ZalriTix.Commun;
using ZalriTix.Etats;
using QuestPDF.Infrastructure;

namespace ZalriTix.Fenetres;

/// <summary>Planning d'un collaborateur donné, ou de tous.</summary>
public sealed class Fen_ImpressionIntervenants : FenImpression
{
    private readonly ComboTelralor _qui;
    private readonly List<(long Id, string Nom)> _intervenants;
    public Fen_ImpressionIntervenants(string fichierEcran, DateTime du, DateTime au, long choisi = 0)
        : base("Imprimer les étapes d'un collaborateur", 200, fichierEcran, du, au)
    {
        _intervenants = DonneesProjet.Collaborateurs().Rows.Cast<System.Data.DataRow>()
            .Select(r => (Convert.ToInt64(r["PECLEUNIK"]), Convert.ToString(r["NOMPRENOM"])!.Trim())).ToList();
        L("Collaborateur", 16, 96);
        _qui = new ComboTelralor { Location = new Point(130, 92), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        _qui.Items.Add("Tous les collaborateurs (une fiche chacun)");
        foreach (var (_, n) in _intervenants)
        {
            _qui.Items.Add(n);
        }
        // FindIndex gives -1 when the preselected id is 0 or unknown, which selects the "all"
        // entry; a found position is shifted by one past that entry.
        var ix = _intervenants.FindIndex(i => i.Id == choisi);
        _qui.SelectedIndex = ix >= 0 ? ix + 1 : 0;
        Controls.Add(_qui);
    }

    protected override IDocument? Document()
    {
        if (!PeriodeValide())
        {
            return null;
        }
        var du = Du!.Value.Date;
        var au = Au!.Value.Date.AddDays(1);
        var (_, barres, cal) = Fen_VueIntervenants.ChargeDonnees(false);
        var noms = _intervenants.ToDictionary(i => i.Id, i => i.Nom);
        List<(long Id, string Nom)> quels = _qui.SelectedIndex > 0 ? [_intervenants[_qui.SelectedIndex - 1]] : _intervenants;
        // A zero minutes-per-day value is raised to 1 so the modulo and comparison below never
        // divide by zero.
        var mj = Math.Max(1, cal.MinutesJour);
        var groupes = new List<(string Nom, List<EtapeIntervenant> Etapes)>();
        foreach (var (id, nom) in quels)
        {
            // A bar overlaps the period when it starts before the exclusive end and ends on or
            // after the start; key dates have no end, so their start is tested instead.
            var etapes = barres.Where(b => b.Intervenant == id && b.Debut < au && (b.DateCle ? b.Debut : b.Fin) >= du)
                .OrderBy(b => b.Debut)
                .Select(b => new EtapeIntervenant(b.NomProjet, b.NomEtape, b.Debut,
                    b.DateCle ? null : b.Fin, b.DateCle ? "" : DonneesProjet.TexteDuree(b.DureeMinutes, b.DureeMinutes % mj == 0 || b.DureeMinutes >= mj ? 0 : 1, mj),
                    string.Join(", ", barres.Where(x => x.Projet == b.Projet && x.Etape == b.Etape && x.Intervenant != id).Select(x => noms.GetValueOrDefault(x.Intervenant, "")).Where(n => n != "")), b.Conflit))
                .ToList();
            // With a single collaborator chosen, an empty group is still kept; with everyone,
            // collaborators without steps are left out.
            if (etapes.Count > 0 || quels.Count == 1)
            {
                groupes.Add((nom, etapes));
            }
        }
        if (groupes.Count == 0)
        {
            Outils.Info("Aucun collaborateur n'a d'étape sur cette période.");
            return null;
        }
        return new EtatIntervenants(groupes, du, au.AddDays(-1), Societe());
    }

    protected override string NomPdf()
    {
        return (_qui.SelectedIndex <= 0 ? "Étapes des collaborateurs" : "Étapes de " + _intervenants[_qui.SelectedIndex - 1].Nom) + ".pdf";
    }
}
