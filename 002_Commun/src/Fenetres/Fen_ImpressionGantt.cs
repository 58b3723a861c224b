/*
 * Prints a Gantt project. It adds two check boxes, A3 paper and one page of width, to the period
 * chosen in the base print window. Both boxes start from the last choices, read from the
 * IMPRESSION section of the screen's ini file. When the base window asks for the document, the
 * period is checked and the two choices are saved. They are then copied, with the period and the
 * company, into the data given to EtatGantt. NomPdf names the file after the project.
 */
using QuestPDF.Infrastructure;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>Impression du projet affiché : la liste des lignes et son diagramme de Gantt,
/// sur la période choisie, en A4 ou en A3, la période sur une page de large ou découpée.</summary>
public sealed class Fen_ImpressionGantt : FenImpression
{
    private readonly DonneesImpressionGantt _donnees;
    private readonly string _fichierEcran;
    private readonly CheckBox _a3, _unePage;

    public Fen_ImpressionGantt(DonneesImpressionGantt donnees, string fichierEcran)
        : base("Imprimer le projet", 200, fichierEcran, donnees.Du, donnees.Au)
    {
        _donnees = donnees;
        _fichierEcran = fichierEcran;
        L("Papier", 16, 96);
        // A stored "1" checks the box; a missing entry reads as "0", and any other value leaves it
        // unchecked.
        _a3 = Case("Format A3", 130, Outils.IniLit("IMPRESSION", "A3", "0", fichierEcran) == "1");
        _unePage = Case("Une page de large", 262, Outils.IniLit("IMPRESSION", "UNEPAGE", "0", fichierEcran) == "1");
    }

    private CheckBox Case(string texte, int x, bool coche)
    {
        var c = new CheckBox { Text = texte, Location = new Point(x, 94), AutoSize = true, Checked = coche, Font = Theme.Police, ForeColor = Theme.Texte };
        Controls.Add(c);
        return c;
    }

    protected override IDocument? Document()
    {
        // With an invalid period, null is returned before anything is written to the ini file or
        // to the data.
        if (!PeriodeValide())
        {
            return null;
        }
        Outils.IniEcrit("IMPRESSION", "A3", _a3.Checked ? "1" : "0", _fichierEcran);
        Outils.IniEcrit("IMPRESSION", "UNEPAGE", _unePage.Checked ? "1" : "0", _fichierEcran);
        _donnees.Du = Du!.Value;
        _donnees.Au = Au!.Value;
        _donnees.A3 = _a3.Checked;
        _donnees.UnePage = _unePage.Checked;
        _donnees.Societe = Societe();
        return new EtatGantt(_donnees);
    }

    protected override string NomPdf()
    {
        return "Planning " + _donnees.Projet + ".pdf";
    }
}
