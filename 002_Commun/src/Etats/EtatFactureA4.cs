/*
 * Lays out an A4 sales invoice with QuestPDF from a data object `D` and a layout model `M`.
 * `Compose` builds one page template. The header repeats the company block, the client address,
 * the reference rows and the column titles. The body holds one 6 mm row per article line, then a
 * filler that stretches the column rules to the bottom of the content area, followed by the VAT,
 * payment and totals block. The footer carries the company details and "current/total" page
 * numbering. Fixed blocks are drawn at absolute millimetre offsets on superposed layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriTix.Commun;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats
{
    /// <summary>
    /// Facture de vente au format A4 : en-tête (société, logo, adresse du client, références
    /// de la pièce), lignes d’article, tableaux de TVA et de règlements, totaux, mentions
    /// légales et pied de page paginé.
    /// </summary>
    public sealed class EtatFactureA4 : IDocument
    {
        private readonly DonneesFactureA4 D;
        private readonly ModeleFactureA4 M;

        // Épaisseur des filets (pt) et couleur du commentaire.
        private const float Cadre = 0.24f;
        private const string Bleu = "#0000C0";

        // Décalages verticaux (mm) de certains blocs.
        private const float DyClient = -0.27f;     // Adresse du client
        private const float DyTitres = 0f;         // Code client, pièce N°, échéance, date… (titres)
        private const float DyLignes = 0f;         // Lignes d’article
        private const float DyTotaux = 0f;         // Grille TVA + mode de paiement + règlements
        private const float DyInfos = 0f;          // Mentions légales
        private const float DyCoordonnees = 0f;    // Coordonnées du pied de page
        private const float DyPage = 0f;           // Pagination (1/1)

        /// <summary>
        /// Both arguments are kept as they are; every later rendering method reads from them.
        /// </summary>
        public EtatFactureA4(DonneesFactureA4 donnees, ModeleFactureA4 modele)
        {
            D = donnees;
            M = modele;
        }

        /// <summary>
        /// The title joins the model name and the piece label.
        /// </summary>
        public DocumentMetadata GetMetadata() => new()
        {
            Title = $"{M.Nom} {D.LibPiece}",
            Creator = "SOFTYGESTPROJET",
        };

        public DocumentSettings GetSettings() => DocumentSettings.Default;

        /// <summary>
        /// With 5 mm margins the usable width is 200 mm, which every fixed width below assumes.
        /// </summary>
        public void Compose(IDocumentContainer document) => document.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(5f, Unit.Millimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(8));

            // QuestPDF draws the header and footer on every page.
            page.Header().Element(HautDePage);

            page.Content().Column(col =>
            {
                // Each article gets its own column item, so page breaks fall only between whole 6
                // mm rows.
                foreach (var l in D.Lignes)
                    col.Item().Element(c => Ligne(c, l));

                // Le tableau des lignes est prolongé jusqu’au bas de la page,
                // la fin du document vient après.
                col.Item().Extend().Decoration(dec =>
                {
                    // `Extend` lets the filler take all remaining height, so the vertical rules
                    // run down to the `FinDocument` block placed after it.
                    dec.Content().Extend().Element(CorpsComplementaire);
                    dec.After().Element(FinDocument);
                });
            });

            page.Footer().Element(BasDePage);
        });

        // ------------------------------------------------------------------
        // En-tête
        // ------------------------------------------------------------------

        private void HautDePage(IContainer c) => c.Column(col =>
        {
            // 1. Société, logo et adresse du client.
            col.Item().Element(new BlocEtat(78, 200)
                    .Texte(0, 0, 200, 10, D.Societe, 16, true, CadrageH.Centre)
                    .Image(0, 10, 50, 23, D.Logo)
                    .Texte(113.66f, 29.76f, 80.79f, 7.08f, D.NomClient, 12, true)
                    .Texte(113.66f, 36.80f, 80.79f, 6.38f, D.Adresse, 10, dy: DyClient)
                    .Texte(113.66f, 43.18f, 18.74f, 6.38f, D.CodePostal, 10)
                    .Texte(132.27f, 43.18f, 62.18f, 6.38f, D.Ville, 10)
                    .Texte(113.66f, 49.56f, 80.79f, 6.62f, D.Pays, 10)
                    .Texte(113.66f, 56.18f, 80.79f, 6.62f, D.Siren, 10)
                    .Texte(113.66f, 62.79f, 80.79f, 6.62f, D.Intracom, 10)
                    .Compose);

            // 2. Les deux séries de références de la pièce.
            foreach (var (gauche, milieu, droite) in new[]
                     {
                         (D.LibDate, D.LibPiece, D.LibCodeClient),
                         (D.LibDelai, D.LibEcheance, D.LibModePaiement),
                     })
            {
                // Each of the two iterations draws one 6 mm row of three framed cells. The first
                // two cells are 66.66 mm wide, and the last takes the remaining 66.68 mm and
                // closes the right edge.
                col.Item().Height(6, Unit.Millimetre).Row(r =>
                {
                    Cellule(r.ConstantItem(66.66f).BorderTop(Cadre).BorderLeft(Cadre), gauche, CadrageH.Gauche);
                    Cellule(r.ConstantItem(66.66f).BorderTop(Cadre).BorderLeft(Cadre), milieu, CadrageH.Gauche);
                    Cellule(r.RelativeItem().BorderTop(Cadre).BorderLeft(Cadre).BorderRight(Cadre), droite, CadrageH.Gauche);
                });
            }

            // 3. Commentaire en bleu ; à défaut, une simple bande encadrée.
            var avecCommentaire = D.Commentaire != "";
            // A non-empty comment is shown padded and in blue; otherwise a 2 mm framed band keeps
            // the frame continuous above the titles.
            var blocTitres = col.Item().BorderTop(Cadre).BorderLeft(Cadre).BorderRight(Cadre);
            if (avecCommentaire)
                blocTitres.PaddingTop(1.22f, Unit.Millimetre).PaddingBottom(0.9f, Unit.Millimetre)
                    .Element(e => BlocEtat.TexteDans(e, D.Commentaire, 8, true, CadrageH.Gauche,
                        CadrageV.Haut, 0, couleur: Bleu));
            else
                blocTitres.Height(2, Unit.Millimetre);

            // 4. Titres des colonnes du premier tableau, sur fond noir.
            var titres = M.Titres;
            // Titles use the same `Colonne` widths as the article rows, so the headings line up
            // with the data columns.
            col.Item().Height(6, Unit.Millimetre).Row(r =>
            {
                for (int i = 0; i < titres.Length; i++)
                    Cellule(Colonne(r, i).Background(Colors.Black), titres[i], CadrageH.Centre, Colors.White);
            });
        });

        // ------------------------------------------------------------------
        // Lignes d’article
        // ------------------------------------------------------------------

        private void Ligne(IContainer c, (string Code, string Libelle, string Unite, decimal Qte,
            decimal Prix, decimal Rem, decimal HT,
            decimal TauxTVA) l)
        {
            // Prices get `M.DecimalesPU` decimals: with 3, the pattern is "#,##0.000", grouped
            // according to `BlocEtat.Fr`. A zero discount leaves its cell blank.
            string[] cellules =
            {
                l.Code,
                l.Libelle,
                l.Unite,
                l.Prix.ToString("#,##0." + new string('0', M.DecimalesPU), BlocEtat.Fr),
                BlocEtat.Nombre(l.Qte),
                BlocEtat.Montant(l.TauxTVA),
                l.Rem == 0 ? "" : BlocEtat.Montant(l.Rem),
                BlocEtat.Montant(l.HT),
            };
            // One alignment per entry of `cellules`, in the same order.
            CadrageH[] cadrages =
            {
                CadrageH.Gauche, CadrageH.Gauche, CadrageH.Centre, CadrageH.Centre,
                CadrageH.Centre, CadrageH.Centre, CadrageH.Centre, CadrageH.Droite,
            };

            c.Height(6, Unit.Millimetre).Row(r =>
            {
                for (int i = 0; i < cellules.Length; i++)
                {
                    // Every cell draws its left rule and only the last adds a right rule, so
                    // adjacent cells never double a rule.
                    var cel = Colonne(r, i).BorderLeft(Cadre);
                    if (i == cellules.Length - 1)
                        cel = cel.BorderRight(Cadre);
                    Cellule(cel, cellules[i], cadrages[i]);
                }
            });
        }

        /// <summary>
        /// Prolonge les colonnes du tableau des lignes (filets verticaux) jusqu’au bas de la
        /// zone de contenu et le ferme par un filet horizontal.
        /// </summary>
        private static void CorpsComplementaire(IContainer c) => c.Row(r =>
        {
            // Each cell has a left and a bottom rule, with a right rule on the last, so the
            // columns continue and are closed by one horizontal line.
            for (int i = 0; i < Largeurs.Length; i++)
            {
                var cel = Colonne(r, i).BorderBottom(Cadre).BorderLeft(Cadre);
                if (i == Largeurs.Length - 1)
                    cel = cel.BorderRight(Cadre);
                // The empty text gives each bordered cell content to render.
                cel.Text("");
            }
        });

        // ------------------------------------------------------------------
        // Fin du document : TVA, règlements, totaux et mentions légales
        // ------------------------------------------------------------------

        private void FinDocument(IContainer c)
        {
            // Les tableaux de TVA et de règlements s’allongent avec leur nombre de lignes ;
            // les totaux du bas et les mentions légales descendent d’autant.
            float hTva = CH * (1 + D.Tva.Count), hRegl = CH * (1 + D.Reglements.Count);
            // Only growth beyond two rows (12 mm) adds height. For example, three VAT rates give
            // hTva = 24, so extra = 12 and the block becomes 47.23 mm.
            float extra = System.Math.Max(0, System.Math.Max(hTva, hRegl) - 2 * CH);
            c.Height(35.23f + extra, Unit.Millimetre).Layers(couches =>
            {
                // The struct carries the layers descriptor by reference into `Zone` and
                // `LigneTotal`.
                ContexteCouches contexte;
                contexte.couches = couches;
                // QuestPDF layers require one primary layer; it stays empty and every block is
                // placed on its own layer.
                contexte.couches.PrimaryLayer();

                // The VAT table sits at x = 0 and is 60 mm wide, the sum of its three column
                // widths.
                Tableau(Zone(0, 1, 60, hTva, ref contexte), new float[] { 18, 20, 22 },
                    new[] { "Taux", "Total HT", "TVA" },
                    D.Tva.Select(v => new[] { BlocEtat.Montant(v.Item1), BlocEtat.Montant(v.Item2), BlocEtat.Montant(v.Item3) }),
                    new[] { CadrageH.Centre, CadrageH.Droite, CadrageH.Droite });
                // The payments table starts at x = 66 and is also 60 mm wide (36 + 24).
                Tableau(Zone(66, 1, 60, hRegl, ref contexte), new float[] { 36, 24 },
                    new[] { "Mode de paiement", "Montant" },
                    D.Reglements.Select(v => new[] { v.Item1, BlocEtat.Montant(v.Item2) }),
                    new[] { CadrageH.Centre, CadrageH.Droite });

                // The first two totals stay at fixed heights; the last three are pushed down by
                // `extra` to stay clear of longer tables.
                LigneTotal(1, "Total HT", D.TotHT, ref contexte);
                LigneTotal(7, "Total TVA", D.TotTVA, ref contexte);
                LigneTotal(13 + extra, "Total TTC", D.TotTTC, ref contexte);
                LigneTotal(20 + extra, "Règlements", D.TotAcompte, ref contexte);
                LigneTotal(26 + extra, "Net à régler", D.NetARegler, ref contexte);

                // The legal mentions fill the 132.32 mm left of the totals, which start at x =
                // 133, and also move down by `extra`.
                BlocEtat.TexteDans(Zone(0, 21.49f + extra, 132.32f, 13.76f, ref contexte).TranslateY(DyInfos, Unit.Millimetre),
                    D.InfosLegales, 6, false, CadrageH.Gauche, CadrageV.Centre, 0, M.PoliceInfos, null);
            });
        }

        // ------------------------------------------------------------------
        // Pied de page
        // ------------------------------------------------------------------

        private void BasDePage(IContainer c) => c.Height(17.11f, Unit.Millimetre).Layers(couches =>
        {
            // The primary layer is left empty; the rule, the details and the page number are each
            // placed on their own layer.
            couches.PrimaryLayer();

            // Filet noir au-dessus des coordonnées de la société.
            couches.Layer()
                .TranslateY(0.895f, Unit.Millimetre)
                .Height(0.21f, Unit.Millimetre)
                .Background(Colors.Black);

            // The 200.05 mm width spans the usable page width, and `Unconstrained` lets the box
            // ignore the footer's own size.
            BlocEtat.TexteDans(couches.Layer()
                .Unconstrained()
                .TranslateY(1f, Unit.Millimetre)
                .Width(200.05f, Unit.Millimetre)
                .Height(16.25f, Unit.Millimetre),
                D.Coordonnees, 7, false, CadrageH.Centre, CadrageV.Centre, 0, "Arial", null);

            // Pagination collée à la marge droite.
            couches.Layer()
                .Unconstrained()
                .TranslateX(167.02f, Unit.Millimetre)
                .TranslateY(M.YNumeroPage + DyPage, Unit.Millimetre)
                .Width(31.98f, Unit.Millimetre)
                .Height(5.2f, Unit.Millimetre)
                .PaddingRight(0.87f, Unit.Millimetre)
                .AlignRight()
                .AlignMiddle()
                .Text(t =>
                {
                    // The 9 pt style covers the number, the slash and the total, so a page renders
                    // as e.g. "2/3".
                    t.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));
                    t.CurrentPageNumber();
                    t.Span("/");
                    t.TotalPages();
                });
        });

        // ==================================================================
        // Outils du document
        // ==================================================================

        private static IContainer Colonne(RowDescriptor r, int i) => i == Largeurs.Length - 1
            ? r.RelativeItem()
            : r.ConstantItem(Largeurs[i], Unit.Millimetre);

        /// <summary>
        /// The vertical offset is applied only when it is non-zero. Every cell uses 8 pt text,
        /// vertically centred.
        /// </summary>
        private static void Cellule(IContainer c, string texte, CadrageH cadrage, string couleur = null,
            float dy = 0)
            => BlocEtat.TexteDans(dy == 0 ? c : c.TranslateY(dy, Unit.Millimetre),
                texte, 8, true, cadrage, CadrageV.Centre, 1, couleur: couleur);

        // Hauteur d’une ligne de tableau (mm).
        private const float CH = 6f;

        /// <summary>
        /// The widths add up to 200 mm. `Colonne` uses only the first seven as fixed widths; the
        /// last column takes whatever space is left, so small rounding never overflows the row.
        /// </summary>
        private static readonly float[] Largeurs =
            { 18, 75, 10, 16, 14, 15, 15, 37 };

        // Zone placée en coordonnées absolues (mm) sur une couche superposée.
        private static IContainer Zone(float x, float y, float l, float h, ref ContexteCouches contexte)
            => contexte.couches.Layer().Unconstrained()
                .TranslateX(x, Unit.Millimetre).TranslateY(y, Unit.Millimetre)
                .Width(l, Unit.Millimetre).Height(h, Unit.Millimetre);

        /// <summary>
        /// The black label cell runs from 133 to 163 mm and the framed amount cell from 163 to 200
        /// mm, both one row (6 mm) high.
        /// </summary>
        private static void LigneTotal(float y, string libelle, decimal montant, ref ContexteCouches contexte)
        {
            Cellule(Zone(133, y, 30, CH, ref contexte).Background(Colors.Black), libelle, CadrageH.Gauche, Colors.White);
            Cellule(Zone(163, y, 37, CH, ref contexte).Border(Cadre), BlocEtat.Euro(montant), CadrageH.Droite);
        }

        /// <summary>
        /// This struct is the only way `Zone` reaches the layers descriptor, always passed by
        /// `ref`.
        /// </summary>
        private struct ContexteCouches
        {
            public LayersDescriptor couches;
        }

        /// <summary>
        /// Petit tableau : titres sur fond noir, puis une ligne encadrée par élément.
        /// </summary>
        private static void Tableau(IContainer c, float[] largeurs, string[] titres,
            IEnumerable<string[]> lignes, CadrageH[] cadrages)
        {
            // Rows are 6 mm high like `CH`, so a table with n lines fits exactly the CH × (1 + n)
            // height reserved for it in `FinDocument`.
            c.Column(col =>
            {
            col.Item().Height(6, Unit.Millimetre).Row(r =>
            {
                // The header row is sized from `titres`; data rows are sized from their own length
                // and index `largeurs` and `cadrages` with it.
                for (int i = 0; i < titres.Length; i++)
                    Cellule(r.ConstantItem(largeurs[i], Unit.Millimetre).Background(Colors.Black), titres[i], CadrageH.Centre, Colors.White);
            });
            // The lines are enumerated once here.
            foreach (var l in lignes)
                col.Item().Height(6, Unit.Millimetre).Row(r =>
                {
                    for (int i = 0; i < l.Length; i++)
                        Cellule(r.ConstantItem(largeurs[i], Unit.Millimetre).Border(Cadre), l[i], cadrages[i]);
                });
            });
        }
    }
}
