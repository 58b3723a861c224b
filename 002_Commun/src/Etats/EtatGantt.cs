/*
 * Renders a project schedule as a landscape Gantt chart PDF built with QuestPDF. Pages() first
 * cuts the rows, and outside single-page mode also the period, into PageGantt slices. Compose then
 * builds each slice as a page with the shared header from Entete, a body drawn by Corps and a
 * numbered footer. Corps writes the grid, calendar, dependency links and bars as one SVG string
 * sized to the content area. It records every label with its box in the same coordinates and lays
 * those labels as text layers over the SVG. The row height, body size and timeline width derived
 * in the constructor and properties are shared by all these steps.
 */
using System.Globalization;
using System.Text;
using CalculProjet;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>
/// Diagramme de Gantt vectoriel (SVG) — charte PDF sobre. Page uniquement : contenu opaque.
/// </summary>
public sealed class EtatGantt : IDocument
{
    /// <summary>
    /// Sizes in points. ListeLargeur is exactly ColEtape + ColDebut + ColFin + ColQui (302), so the
    /// timeline starts right after the Qui column.
    /// </summary>
    private const float Marge = 28, HauteurEntete = 36, HauteurPied = 14, Ecart = 6,
                        HauteurTitres = 24, ColEtape = 160, ColDebut = 46, ColFin = 46, ColQui = 50,
                        ListeLargeur = 302, LigneNormale = 15, JourNormal = 13;
    /// <summary>
    /// Used only for French day and month names in the timeline labels.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private const string Bleu = "#2F6FCC", BleuPale = "#BFD5F2", Rouge = "#A32D2D",
                         RougePale = "#F7C1C1", Gris = "#5B6474", Trait = "#D3DCE6", TraitLeger = "#E9EEF4",
                         Chome = "#EEF2F8", Titre = "#E3ECF5", TexteTitre = "#335273";

    private readonly DonneesImpressionGantt _d;
    private readonly PageSize _format;
    private readonly float _largeur, _hauteur;

    public EtatGantt(DonneesImpressionGantt d)
    {
        _d = d;
        _format = d.A3 ? PageSizes.A3.Landscape() : PageSizes.A4.Landscape();
        _largeur = _format.Width - 2 * Marge;
        // Body height is the page minus both margins, header, footer and the two Ecart paddings
        // (content top and footer top). For A4 landscape, 595.28 − 56 − 36 − 14 − 12 = 477.28 pt
        // high and 841.89 − 56 = 785.89 pt wide.
        _hauteur = _format.Height - 2 * Marge - HauteurEntete - HauteurPied - 2 * Ecart;
    }

    public void Compose(IDocumentContainer document)
    {
        // Computed once so the total is known for the "Page n / total" footer.
        var pages = Pages();

        for (var i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            // p and numero are copied per iteration so each page lambda captures its own values
            // rather than the shared loop variable i.
            var numero = i + 1;

            document.Page(page =>
            {
                page.Size(_format);
                page.Margin(Marge);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(8).FontColor("#1B2B3C"));

                page.Header().Height(HauteurEntete).Element(Entete);

                // The content box is fixed to exactly _largeur × _hauteur, matching the SVG
                // viewBox so SVG units and layer paddings map one to one onto points.
                page.Content()
                    .PaddingTop(Ecart)
                    .Width(_largeur)
                    .Height(_hauteur)
                    .Element(c => Corps(c, p));

                page.Footer().PaddingTop(Ecart).Height(HauteurPied).Row(r =>
                {
                    r.RelativeItem().Text("SoftyGest Projet").FontSize(7).FontColor(Gris);
                    r.RelativeItem().AlignRight().Text($"Page {numero} / {pages.Count}").FontSize(7).FontColor(Gris);
                });
            });
        }
    }

    // Découpe le Gantt en pages : un tranche de lignes × une période, chaque page reçoit une même liste.
    private float LargeurGantt => _largeur - ListeLargeur;
    /// <summary>
    /// On A4 in single-page mode, 60 rows give (477.28 − 24) / 60 ≈ 7.55 pt; 20 rows give 22.7,
    /// capped at 15; 100 rows give 4.5, raised to 6. Otherwise the row height is 15.
    /// </summary>
    private float HauteurLigne => _d.UnePage
        ? Math.Clamp((_hauteur - HauteurTitres) / Math.Max(1, _d.Lignes.Count), 6f, LigneNormale)
        : LigneNormale;

    private List<PageGantt> Pages()
    {
        var debut = _d.Du.Date;
        // Au is made exclusive by adding a day so its last day is drawn; an inverted range falls
        // back to a single day.
        var fin = _d.Au.Date.AddDays(1);
        if (fin <= debut) fin = debut.AddDays(1);
        // n is at least 1, so an empty schedule still yields one page.
        var n = Math.Max(1, _d.Lignes.Count);

        if (_d.UnePage)
        {
            // In single-page mode every page shows the whole period and rows are split only when
            // they would be under 6 pt. At 6 pt, (int)(453.28 / 6) = 75, so 100 rows give pages
            // with rows 0–74 and 75–99.
            var parPage = Math.Max(1, (int)((_hauteur - HauteurTitres) / HauteurLigne));
            var liste = new List<PageGantt>();
            for (var l = 0; l < n; l += parPage)
                liste.Add(new PageGantt(debut, fin, l, Math.Min(n, l + parPage) - 1));
            return liste;
        }

        // Période découpée en plusieurs pages : tranches de semaines puis bloc de lignes.
        var semParPage = Math.Max(1, (int)(LargeurGantt / (JourNormal * 7)));
        // (DayOfWeek + 6) % 7 maps Monday to 0 through Sunday to 6, so a Thursday start moves back
        // 3 days to its Monday.
        var premiereSemaine = debut.AddDays(-(((int)debut.DayOfWeek + 6) % 7));

        var tranches = new List<(DateTime Du, DateTime Au)>();
        // Bands are contiguous and the last one may run past fin.
        for (var t = premiereSemaine; t < fin; t = t.AddDays(7 * semParPage))
            tranches.Add((t, t.AddDays(7 * semParPage)));

        // 453.28 / 15 gives 30 rows per page on A4.
        var lignesParPage = Math.Max(1, (int)((_hauteur - HauteurTitres) / LigneNormale));
        var pagesRaw = new List<PageGantt>();
        foreach (var (du, au) in tranches)
            for (var l = 0; l < n; l += lignesParPage)
                pagesRaw.Add(new PageGantt(du, au, l, Math.Min(n, l + lignesParPage) - 1));

        // A page is kept when a row of its block has a start and its span from Debut to Fin (or
        // Debut alone) overlaps the band [Du, Au). Rows without Debut never make a page useful.
        var utiles = pagesRaw.Where(p =>
            _d.Lignes.Skip(p.Premiere).Take(p.Derniere - p.Premiere + 1)
                     .Any(l => l.Debut is { } deb && deb < p.Au && (l.Fin ?? l.Debut!.Value) >= p.Du)).ToList();

        // Une période vide n'apparaît pas : on ne garde que les bandes de semaines utilisées.
        // Chaque bloc de lignes fournit au moins une page même si cette semaine-là est vide.
        foreach (var paquet in pagesRaw.GroupBy(p => p.Premiere))
            if (!utiles.Any(p => p.Premiere == paquet.Key))
                utiles.Add(paquet.First());

        // The sort prints every row block of a band before the next band starts.
        return utiles.Count > 0 ? utiles.OrderBy(p => p.Du).ThenBy(p => p.Premiere).ToList() : pagesRaw.Take(1).ToList();
    }

    private void Entete(IContainer c)
    {
        c.BorderBottom(0.5f).BorderColor(Trait).Row(r =>
        {
            EnteteSociete(r, _d.Societe);
            r.RelativeItem().Column(col =>
            {
                // The project title reuses HauteurPied (14) as its font size.
                col.Item().Text(_d.Projet).FontSize(HauteurPied).Bold().FontColor(TexteTitre);
                if (_d.Client != "") col.Item().Text(_d.Client).FontSize(9).FontColor(Gris);
            });
            r.RelativeItem().AlignRight().Column(col =>
            {
                col.Item().AlignRight().Text("Période du " + _d.Du.ToString("dd/MM/yyyy")
                                             + " au " + _d.Au.ToString("dd/MM/yyyy")).FontSize(9);
                if (_d.FinPrevue != "") col.Item().AlignRight().Text(_d.FinPrevue).FontSize(9).FontColor(Gris);
                // The timestamp is the local time at which the document is composed.
                col.Item().AlignRight().Text("Imprimé le " + DateTime.Now.ToString("dd/MM/yyyy à HH:mm"))
                   .FontSize(7).FontColor(Gris);
            });
        });
    }

    /// <summary>La société à gauche de l'en-tête (aussi celui des fiches des collaborateurs) : son logo, son nom et son adresse.</summary>
    internal static void EnteteSociete(RowDescriptor r, SocieteImprimee? s)
    {
        // Without a company nothing is added and the other header items share the row.
        if (s is null) return;
        // The logo is scaled to fit a 64 × 30 box, less its right padding.
        if (s.Logo is not null) r.ConstantItem(64).PaddingRight(8).Height(30).Image(s.Logo).FitArea();
        r.ConstantItem(160).PaddingRight(8).Column(col =>
        {
            col.Item().Text(s.Nom).FontSize(9).Bold().FontColor(TexteTitre).ClampLines(1, "…");
            if (s.Adresse != "") col.Item().Text(s.Adresse).FontSize(7).FontColor(Gris).ClampLines(1, "…");
            if (s.Ville != "") col.Item().Text(s.Ville).FontSize(7).FontColor(Gris).ClampLines(1, "…");
        });
    }

    /// <summary>
    /// Draws one page body. Shapes go into the SVG and labels into textes, and both are combined at
    /// the end.
    /// </summary>
    private void Corps(IContainer c, PageGantt p)
    {
        var hauteurLigne = HauteurLigne;
        // A 35-day page gives 483.89 / 35 ≈ 13.8 pt per day; a 90-day single page gives about 5.4.
        var jourPx = LargeurGantt / (float)(p.Au - p.Du).TotalDays;
        // Rows of 15 pt hit the 7.5 cap; rows of 8 pt give 4.96.
        var texteLigne = Math.Min(7.5f, hauteurLigne * 0.62f);

        // Only this slice's rows; k and the link indices below are relative to Premiere.
        var lignes = _d.Lignes.Skip(p.Premiere).Take(p.Derniere - p.Premiere + 1).ToList();
        // Bottom of the last row. Y is a local function declared below and uses hauteurLigne,
        // which is already set here.
        var hauteurCorps = Y(lignes.Count);

        // Dessin en SVG, libellés superposés dans le même système de coordonnées, donc
        // les libellés occupent leur place calculée quelle que soit la taille d'affichage.
        var svg = new StringBuilder();
        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(_largeur)}\" height=\"{N(_hauteur)}\" viewBox=\"0 0 {N(_largeur)} {N(_hauteur)}\">");
        // Clip path "g" keeps timeline shapes to the right of ListeLargeur, so bars and links that
        // start before the period stay out of the list columns.
        svg.Append($"<defs><clipPath id=\"g\"><rect x=\"{N(ListeLargeur)}\" y=\"0\" width=\"{N(LargeurGantt)}\" height=\"{N(_hauteur)}\"/></clipPath></defs>");

        // Each entry holds a box (x, y, width, height), the text, font size, bold flag, colour and
        // centring flag, rendered as layers at the end.
        var textes = new List<(float x, float y, float l, float h, string t, float f, bool gras, string couleur, bool centre)>();

        float X(DateTime t) => ListeLargeur + (float)(t - p.Du).TotalDays * jourPx;
        float Y(int i) => HauteurTitres + i * hauteurLigne;

        // Bandeaux de l'en-tête
        Rect(svg, 0, 0, _largeur, HauteurTitres, Titre, null);
        // The title band is split at 12 pt: period labels sit above and segment labels below.
        var milieuTitres = HauteurTitres / 2;
        textes.Add((4, 0, ColEtape - 6, HauteurTitres, "Étape", 8, true, TexteTitre, false));
        textes.Add((ColEtape, 0, ColDebut, HauteurTitres, "Début", 8, true, TexteTitre, true));
        textes.Add((ColEtape + ColDebut, 0, ColFin, HauteurTitres, "Fin", 8, true, TexteTitre, true));
        textes.Add((ColEtape + ColDebut + ColFin, 0, ColQui, HauteurTitres, "Qui", 8, true, TexteTitre, true));

        // Calendrier
        svg.Append("<g clip-path=\"url(#g)\">");
        // Days that Calendrier reports as not worked are shaded from the lower half of the title
        // band down to the last row.
        for (var d = p.Du; d < p.Au; d = d.AddDays(1))
            if (!_d.Calendrier.JourTravaille(DateOnly.FromDateTime(d)))
                Rect(svg, X(d), milieuTitres, jourPx, hauteurCorps - milieuTitres, Chome, null);

        // At 11 pt or more per day, segments are days and periods are weeks. From 2.2 pt, segments
        // are Mondays and periods are months. Below that, segments are months and periods are
        // years. So 13.8 pt gives 0, 5.4 gives 1, and a 365-day page at 1.33 gives 2.
        var granularite = jourPx >= 11 ? 0 : jourPx >= 2.2f ? 1 : 2;
        for (var t = p.Du; t < p.Au; t = t.AddDays(1))
        {
            var debutSegment = granularite switch
            {
                1 => t.DayOfWeek == DayOfWeek.Monday,
                2 => t.Day == 1,
                _ => true
            };
            var debutPeriode = granularite switch
            {
                1 => t.Day == 1,
                2 => t.DayOfYear == 1,
                _ => t.DayOfWeek == DayOfWeek.Monday
            };
            if (debutSegment)
                Ligne(svg, X(t), milieuTitres, X(t), hauteurCorps, granularite == 0 ? TraitLeger : Trait, 0.5f);
            // A period line is also drawn at the page start, so the first, partial period gets its
            // own label.
            if (debutPeriode || t == p.Du) Ligne(svg, X(t), 0, X(t), milieuTitres, Trait);

            if (debutSegment)
            {
                var finSegment = granularite switch { 1 => t.AddDays(7), 2 => t.AddMonths(1), _ => t.AddDays(1) };
                // Week labels use ISO week numbers. Month names lose their trailing dot and are
                // capitalised. Day names are added only from 20 pt per day. The font is jourPx ×
                // 0.55 clamped to 4.5–7, so 13.8 gives 7 and 5.4 gives 4.5.
                var libelle = granularite switch { 1 => $"S{ISOWeek.GetWeekOfYear(t)}", 2 => Maj(t.ToString("MMM", Fr).TrimEnd('.')), _ => jourPx >= 20 ? $"{Maj(t.ToString("ddd", Fr).TrimEnd('.'))} {t.Day}" : $"{t.Day}" };
                textes.Add((X(t), milieuTitres, X(finSegment) - X(t), milieuTitres, libelle, Math.Min(7, Math.Max(4.5f, jourPx * .55f)), false, "#1B2B3C", true));
            }
            if (debutPeriode || t == p.Du)
            {
                // For days, the period ends at the next Monday: Monday adds 7, Wednesday 5, Sunday
                // 1.
                var finPeriode = granularite switch
                {
                    1 => new DateTime(t.Year, t.Month, 1).AddMonths(1),
                    2 => new DateTime(t.Year + 1, 1, 1),
                    _ => t.AddDays(7 - ((int)t.DayOfWeek + 6) % 7)
                };
                var libellePeriode = granularite switch
                {
                    1 => Maj(t.ToString("MMMM yyyy", Fr)),
                    2 => $"{t.Year}",
                    _ => $"Semaine {ISOWeek.GetWeekOfYear(t)} · {Maj(t.ToString("MMMM yyyy", Fr))}"
                };
                // The period label box is clamped to the visible timeline, and boxes of 20 pt or
                // less are skipped, so no stub label appears where a period only starts at the
                // right edge.
                var xDebut = Math.Max(X(t), ListeLargeur);
                var xFin = Math.Min(X(finPeriode), _largeur);
                if (xFin - xDebut > 20) textes.Add((xDebut + 3, 0, xFin - xDebut - 4, milieuTitres, libellePeriode, 7.5f, true, TexteTitre, false));
            }
        }

        // Aujourd'hui
        if (DateTime.Now >= p.Du && DateTime.Now < p.Au)
            svg.Append($"<line x1=\"{N(X(DateTime.Now))}\" y1=\"{N(HauteurTitres)}\" x2=\"{N(X(DateTime.Now))}\" y2=\"{N(hauteurCorps)}\" stroke=\"#D85A30\" stroke-width=\"0.8\" stroke-dasharray=\"2,2\"/>");
        svg.Append("</g>");

        // These separators are drawn after the clip group closes, so they are not clipped.
        Ligne(svg, ListeLargeur, milieuTitres, _largeur, milieuTitres, Trait);
        Ligne(svg, 0, HauteurTitres, _largeur, HauteurTitres, Trait);

        // Lignes
        for (var k = 0; k < lignes.Count; k++)
        {
            var l = lignes[k];
            var y = Y(k);
            if (l.Type == TypeEtape.Groupe) Rect(svg, 0, y, ListeLargeur, hauteurLigne, "#F6F8FB", null);
            Ligne(svg, 0, y + hauteurLigne, _largeur, y + hauteurLigne, TraitLeger);

            var tc = l.Conflit ? Rouge : "#1B2B3C";
            var gras = l.Type == TypeEtape.Groupe;
            // Names are indented 8 pt per level and their box shrinks accordingly; from level 19
            // the width is under 4 pt and the layer loop drops the name.
            textes.Add((4 + l.Niveau * 8, y, 154 - l.Niveau * 8, hauteurLigne,
                        l.Nom + (l.Verrouillee ? "  (verrouillée)" : ""), texteLigne, gras, tc, false));
            if (l.Debut is { } d) textes.Add((ColEtape, y, ColDebut, hauteurLigne, d.ToString("dd/MM HH:mm"), texteLigne * .92f, gras, tc, true));
            // Key dates (DateCle) show only a start.
            if (l.Fin is { } fin && l.Type != TypeEtape.DateCle)
                textes.Add((ColEtape + ColDebut, y, ColFin, hauteurLigne, fin.ToString("dd/MM HH:mm"), texteLigne * .92f, gras, tc, true));
            if (l.Qui != "") textes.Add((ColEtape + ColDebut + ColFin, y, ColQui, hauteurLigne, l.Qui, texteLigne * .92f, false, tc, true));
        }

        // Quadrillage
        foreach (var x in new[] { ColEtape, ColEtape + ColDebut, ColEtape + ColDebut + ColFin, ListeLargeur })
            Ligne(svg, x, 0, x, hauteurCorps, Trait);
        Ligne(svg, _largeur, 0, _largeur, hauteurCorps, Trait);
        Ligne(svg, 0, 0, 0, hauteurCorps, Trait);
        Ligne(svg, 0, 0, _largeur, 0, Trait);

        // Liens de dépendance (zone clippée)
        svg.Append("<g clip-path=\"url(#g)\">");
        // Maps each Id to its position on this page. ToDictionary throws if two rows of the slice
        // share an Id.
        var index = lignes.Select((l, i) => (l.Id, i)).ToDictionary(x => x.Id, x => x.i);
        foreach (var (predId, succId) in _d.Liens)
        {
            // Links with an end outside this slice are not drawn.
            if (!index.TryGetValue(predId, out var a) || !index.TryGetValue(succId, out var b)) continue;
            var pred = lignes[a]; var succ = lignes[b];
            if (pred.Fin is null || succ.Debut is null) continue;

            // A key date has no duration, so its link leaves from its start, although Fin must
            // still be set to pass the check above.
            var x1 = pred.Type == TypeEtape.DateCle ? X(pred.Debut!.Value) : X(pred.Fin.Value);
            var y1 = Y(a) + hauteurLigne / 2;
            var x2 = X(succ.Debut.Value);
            var y2 = Y(b) + hauteurLigne / 2;
            // The path goes 3 pt right from the predecessor, then vertically to the successor's
            // row middle, then horizontally to 2 pt before the successor's start. There a 3-pt
            // triangle points at x2. When the successor starts earlier, that last segment runs
            // leftward.
            var r = x1 + 3f;
            svg.Append($"<path d=\"M{N(x1)},{N(y1)} H{N(r)} V{N(y2)} H{N(x2 - 2)}\" fill=\"none\" stroke=\"{Gris}\" stroke-width=\"0.6\"/>");
            svg.Append($"<path d=\"M{N(x2)},{N(y2)} L{N(x2 - 3)},{N(y2 - 1.8f)} L{N(x2 - 3)},{N(y2 + 1.8f)} Z\" fill=\"{Gris}\"/>");
        }

        // Barres et jalons
        for (var k = 0; k < lignes.Count; k++)
        {
            var l = lignes[k];
            if (l.Debut is null) continue;
            var y = Y(k);
            var x1 = X(l.Debut.Value);
            // x2 is at least x1 + 1, so zero-length spans remain visible.
            var x2 = Math.Max(X(l.Fin ?? l.Debut.Value), x1 + 1);

            if (l.Type == TypeEtape.Groupe)
            {
                Rect(svg, x1, y + hauteurLigne / 2 - hauteurLigne * .12f, x2 - x1, hauteurLigne * .24f, "#3A3F4B", null);
                continue;
            }
            if (l.Type == TypeEtape.DateCle)
            {
                // The stem spans ±38 % of the row height around its middle, and the flag runs from
                // the stem top to the middle. The date label is added only when the stem lies
                // inside the visible timeline.
                var h = hauteurLigne * .38f;
                Ligne(svg, x1, y + hauteurLigne / 2 - h, x1, y + hauteurLigne / 2 + h, "#1B2B3C", .8f);
                svg.Append($"<path d=\"M{N(x1)},{N(y + hauteurLigne / 2 - h)} L{N(x1 + h * 1.3f)},{N(y + hauteurLigne / 2 - h / 2)} L{N(x1)},{N(y + hauteurLigne / 2)} Z\" fill=\"#D85A30\"/>");
                if (x1 >= ListeLargeur && x1 + 8 < _largeur)
                    textes.Add((x1 + h * 1.3f + 3, y, 60, hauteurLigne, l.Debut.Value.ToString("dd/MM HH:mm"), texteLigne * .85f, false, Gris, false));
                continue;
            }

            // The bar is 60 % of the row height, centred. Progress is capped at 100, so 40 on a
            // 50-pt bar fills 20 pt.
            var hBarre = hauteurLigne * .6f;
            var yBarre = y + (hauteurLigne - hBarre) / 2;
            Rect(svg, x1, yBarre, x2 - x1, hBarre, l.Conflit ? RougePale : BleuPale, null);
            if (l.Pourcent > 0)
                Rect(svg, x1, yBarre, (x2 - x1) * Math.Min(100, l.Pourcent) / 100f, hBarre, l.Conflit ? Rouge : Bleu, null);
            // The outline is drawn separately over both fills and is dashed for locked rows.
            svg.Append($"<rect x=\"{N(x1)}\" y=\"{N(yBarre)}\" width=\"{N(x2 - x1)}\" height=\"{N(hBarre)}\" fill=\"none\" stroke=\"{(l.Conflit ? Rouge : Bleu)}\" stroke-width=\"0.6\"{(l.Verrouillee ? " stroke-dasharray=\"2,1.5\"" : "")}/>");
            // The resource label follows the bar only if it starts inside the page with a 10-pt
            // margin; its width is capped at 80 pt and at the remaining space.
            if (l.Qui != "" && x2 >= ListeLargeur && x2 + 6 < _largeur - 10)
                textes.Add((x2 + 6, y, Math.Min(80, _largeur - x2 - 7), hauteurLigne, l.Qui, texteLigne * .85f, false, l.Conflit ? Rouge : Gris, false));
        }
        // Closes the clip group opened for the links, so bars and key dates are clipped too.
        svg.Append("</g></svg>");

        // Superpose les libellés du gabarit par-dessus le dessin, dans le même système de coordonnées
        c.Layers(layers =>
        {
            layers.PrimaryLayer().Svg(svg.ToString());
            foreach (var t in textes)
            {
                // Boxes under 4 × 3 pt or starting past the right edge are dropped, and widths are
                // trimmed at the right edge.
                if (t.l < 4 || t.h < 3 || t.x >= _largeur) continue;
                var l = Math.Min(t.l, _largeur - t.x);
                layers.Layer().PaddingLeft(t.x).PaddingTop(t.y).Width(l).Height(t.h)
                      .Element(e => t.centre ? e.AlignCenter() : e.AlignLeft())
                      .AlignMiddle()
                      .Text(txt =>
                      {
                          txt.ClampLines(1, "…");
                          var span = txt.Span(t.t).FontSize(t.f).FontColor(t.couleur);
                          if (t.gras) span.Bold();
                      });
            }
        });
    }

    // ---------------------------------------------------------------- outils
    private static string Maj(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Fr) + s[1..];
    /// <summary>
    /// Writes up to two decimals in invariant culture, so the SVG gets a dot rather than the French
    /// comma: 13.8333 becomes "13.83" and 12 becomes "12".
    /// </summary>
    private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static void Rect(StringBuilder s, float x, float y, float l, float h, string fond, string? bord)
    {
        // Empty or inverted sizes add no element.
        if (l <= 0 || h <= 0) return;
        s.Append($"<rect x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(l)}\" height=\"{N(h)}\" fill=\"{fond}\"{(bord is null ? "" : $" stroke=\"{bord}\" stroke-width=\"0.5\"")}/>");
    }

    private static void Ligne(StringBuilder s, float x1, float y1, float x2, float y2, string couleur, float epaisseur = .5f)
    {
        s.Append($"<line x1=\"{N(x1)}\" y1=\"{N(y1)}\" x2=\"{N(x2)}\" y2=\"{N(y2)}\" stroke=\"{couleur}\" stroke-width=\"{N(epaisseur)}\"/>");
    }

    /// <summary>
    /// Du is the inclusive start and Au the exclusive end; Premiere and Derniere are inclusive
    /// indices into _d.Lignes.
    /// </summary>
    private sealed record PageGantt(DateTime Du, DateTime Au, int Premiere, int Derniere);
}
