/*
 * Builds a printable QuestPDF report that lists, for each person, the steps scheduled over a
 * period. The constructor keeps the caller's list of name and step pairs, the period bounds and
 * the optional company details. Compose turns each pair into its own page layout: a header with
 * the company block drawn by EtatGantt.EnteteSociete, the name and the period, then the step
 * table, then a footer with page numbers. Tableau writes one table row per step and turns the row
 * red when its Conflit text is non-empty.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>Une étape pour la fiche d'un intervenant.</summary>
public sealed record EtapeIntervenant(
    string Projet, string Etape, DateTime Debut, DateTime? Fin, string Duree,
    string Avec, string Conflit);

/// <summary>
/// États imprimables de la fiche intervenant (QuestPDF). Une fiche par intervenant,
/// chacun sur une nouvelle page.
/// </summary>
public sealed class EtatIntervenants : IDocument
{
    /// <summary>
    /// Hex colours shared by the header, the table and the conflict highlighting.
    /// </summary>
    private const string Rouge = "#A32D2D";
    private const string Gris = "#5B6474";
    private const string Trait = "#D3DCE6";
    private const string Titre = "#E3ECF5";
    private const string TexteTitre = "#335273";
    /// <summary>
    /// Fixed French culture, so day abbreviations in dates do not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Pages come out in the order of this list.
    /// </summary>
    private readonly List<(string Nom, List<EtapeIntervenant> Etapes)> _fiches;
    private readonly DateTime _du;
    private readonly DateTime _au;
    private readonly SocieteImprimee? _societe;

    public EtatIntervenants(List<(string Nom, List<EtapeIntervenant> Etapes)> fiches, DateTime du, DateTime au, SocieteImprimee? societe)
    {
        _fiches = fiches;
        _du = du;
        _au = au;
        _societe = societe;
    }

    public void Compose(IDocumentContainer document)
    {
        // Each entry gets its own document.Page call, so each person starts on a new page. A long
        // table runs onto further pages that repeat the same header and footer. An empty list
        // produces no pages.
        foreach (var fiche in _fiches)
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9).FontColor("#1B2B3C"));

                page.Header().BorderBottom(0.5f).BorderColor(Trait).PaddingBottom(6).Row(r =>
                {
                    EtatGantt.EnteteSociete(r, _societe);
                    r.RelativeItem().Column(c =>
                    {
                        c.Item().Text(fiche.Nom).FontSize(15).Bold().FontColor(TexteTitre);
                        // The period is only displayed here; the steps arrive already chosen by
                        // the caller.
                        c.Item().Text($"Étapes du {_du:dd/MM/yyyy} au {_au:dd/MM/yyyy}").FontSize(9).FontColor(Gris);
                    });
                    r.ConstantItem(150).AlignRight().AlignBottom().Text($"Imprimé le {DateTime.Now:dd/MM/yyyy à HH:mm}").FontSize(7).FontColor(Gris);
                });

                page.Content().PaddingTop(10).Element(c => Tableau(c, fiche.Etapes));

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("SoftyGest Projet").FontSize(7).FontColor(Gris);
                    r.RelativeItem().AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(7).FontColor(Gris));
                        // Page number and total count over the whole document, not per person.
                        t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                    });
                });
            });
        }
    }

    private static void Tableau(IContainer c, List<EtapeIntervenant> etapes)
    {
        // With no steps, a short message replaces the table.
        if (etapes.Count == 0)
        {
            c.Text("Aucune étape sur cette période.").FontColor(Gris);
            return;
        }

        c.Table(t =>
        {
            t.ColumnsDefinition(cols =>
            {
                // Widths are in points: three fixed columns, and the remaining width is split
                // 3:4:2.
                cols.ConstantColumn(78); // début
                cols.ConstantColumn(78); // fin
                cols.ConstantColumn(44); // durée
                cols.RelativeColumn(3); // projet
                cols.RelativeColumn(4); // étape
                cols.RelativeColumn(2); // avec
            });

            // QuestPDF repeats this header row on every page the table spans.
            t.Header(h =>
            {
                foreach (var col in new[] { "Début", "Fin", "Durée", "Projet", "Étape", "Avec" })
                    h.Cell().Background(Titre).PaddingVertical(4).PaddingHorizontal(4)
                        .Text(col).Bold().FontColor(TexteTitre).FontSize(8.5f);
            });

            // Each call takes the next free cell, so the six calls per step must stay in column
            // order.
            IContainer Cell() =>
                t.Cell().BorderBottom(0.5f).BorderColor(Trait).PaddingVertical(4).PaddingHorizontal(4);

            foreach (var e in etapes)
            {
                // An empty Conflit means no overlap. Any other value colours the whole row red.
                var couleur = e.Conflit != "" ? Rouge : "#1B2B3C";
                Cell().Text(e.Debut.ToString("ddd dd/MM HH:mm", Fr)).FontColor(couleur);
                // A missing end is shown as the label "Date clé" instead of a time.
                Cell().Text(e.Fin?.ToString("ddd dd/MM HH:mm", Fr) ?? "Date clé").FontColor(couleur);
                Cell().Text(e.Duree).FontColor(couleur);
                Cell().Text(e.Projet).FontColor(couleur);
                // Stacks the overlap note under the step name, so the column count stays at six.
                Cell().Column(col =>
                {
                    col.Item().Text(e.Etape).FontColor(couleur);
                    if (e.Conflit != "")
                        col.Item().Text("En même temps que : " + e.Conflit).FontSize(7.5f).FontColor(Rouge);
                });
                Cell().Text(e.Avec).FontColor(Gris).FontSize(8);
            }
        });
    }
}
