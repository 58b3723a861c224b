/*
 * Renders a bar chart with GDI+ into a white 24-bit bitmap, in one of two modes. One mode draws
 * one bar per entry of Donnees. The other draws grouped bars per category when Series has any
 * entry. Both paths widen the data range to include zero, snap its bounds to a round step from
 * Pas, and reserve margins for the title, the scale and the category labels. They then map each
 * value to a pixel row through a local Y function. Callers fill Donnees (through Ajoute) or
 * Categories and Series, set the options, then call Dessine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Commun;

public class Histogramme
{
    public string Titre = "";

    public Font PoliceTitre = Globales.policegraph;

    /// <summary>
    /// Fill colour of the bars in single-series mode only; grouped mode uses each series' own
    /// colour.
    /// </summary>
    public Color Couleur = Color.FromArgb(173, 29, 58);

    /// <summary>
    /// One bar per entry, left to right in list order; ignored as soon as Series holds anything.
    /// </summary>
    public readonly List<(string étiquette, decimal valeur)> Donnees = [];

    /// <summary>
    /// Read only by the single-series path; grouped bars never show their values.
    /// </summary>
    public bool AfficheValeurs = true;

    // ----- plusieurs séries par graduation (le mode "série" des graphes de synthèse) -----
    public readonly List<string> Categories = [];

    /// <summary>
    /// Each list of values is indexed by category position. A list shorter than Categories leaves
    /// the missing slots empty. Values past Categories.Count get no bar but still widen the scale.
    /// </summary>
    public readonly List<(string nom, Color couleur, List<decimal> valeurs)> Series = [];

    /// <summary>Valeur affichée au-dessus d'une barre. Si elle est absente, on formate
    /// la valeur en nombre (arrondi à 2 décimales).</summary>
    public Func<decimal, string>? FormatValeur;

    /// <summary>Affiche la légende des séries, en haut à droite : la couleur de chaque série
    /// et son nom.</summary>
    public bool Legende;

    public void Ajoute(string etiquette, decimal valeur) => Donnees.Add((etiquette, valeur));

    /// <summary>
    /// Returns null only for a non-positive size; otherwise an image, possibly holding just the
    /// title when the plot area has no room.
    /// </summary>
    public Bitmap? Dessine(int largeur, int hauteur)
    {
        if (largeur <= 0 || hauteur <= 0)
        {
            return null;
        }

        // Any series switches to grouped mode, so Donnees is ignored here.
        if (Series.Count > 0)
        {
            return DessineSeries(largeur, hauteur);
        }

        Bitmap image = new(largeur, hauteur, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        using Graphics g = Graphics.FromImage(image);

        g.Clear(Color.White);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        using Font police = new("Segoe UI", 8f);

        Color couleurTexte = Color.FromArgb(93, 94, 94);

        int hauteurTitre = PoliceTitre.Height + 6;

        Texte(g, Titre, PoliceTitre,
            new Rectangle(0, 2, largeur, hauteurTitre),
            couleurTexte,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // Clamping max to at least 0 and min to at most 0 keeps zero inside the scale, so every
        // bar starts from the axis; with values 3 and 12, max is 12 and min is 0.
        decimal max = Donnees.Count == 0 ? 0 : Math.Max(0, Donnees.Max(d => d.valeur));
        decimal min = Donnees.Count == 0 ? 0 : Math.Min(0, Donnees.Min(d => d.valeur));

        decimal pas = Pas(max - min);

        // Range 12 gives a step of 5, so haut = ceil(12/5)*5 = 15 and bas = 0, with grid lines at
        // 0, 5, 10 and 15.
        decimal haut = pas == 0 ? 1 : Math.Ceiling(max / pas) * pas;
        decimal bas = pas == 0 ? 0 : Math.Floor(min / pas) * pas;

        // With no data or all zeros, the range is 0, Pas returns 1 and both bounds are 0; forcing
        // haut to 1 keeps the division in Y away from zero.
        if (haut == bas)
        {
            haut = bas + 1;
        }

        // Scale column width is the wider of the top and bottom labels plus 8 px.
        int largeurEchelle = Math.Max(
            System.Windows.Forms.TextRenderer.MeasureText(Format(haut), police).Width,
            System.Windows.Forms.TextRenderer.MeasureText(Format(bas), police).Width) + 8;

        int hauteurEtiquette = police.Height + 4;

        // The top margin holds the title plus one font height, so a value label above the tallest
        // bar stays on the image.
        Rectangle zone = new(
            largeurEchelle,
            hauteurTitre + police.Height + 4,
            largeur - largeurEchelle - 8,
            hauteur - hauteurTitre - police.Height - 4 - hauteurEtiquette - 4);

        // Linear mapping: bas lands on zone.Bottom and haut on zone.Top.
        float Y(decimal v) => zone.Bottom - (float)((v - bas) / (haut - bas)) * zone.Height;

        if (zone.Width <= 0 || zone.Height <= 0)
        {
            return image;
        }

        // The grid loop runs from bas up to haut inclusive, one line per step, so each horizontal
        // line matches a scale label.
        using (Pen grille = new(Color.FromArgb(225, 225, 225)))
        {
            // La grille repose sur les graduations mêmes : l'une ne peut pas s'écarter de l'autre.
            for (decimal v = bas; v <= haut + 0.0000001m && pas > 0; v += pas)
            {
                float y = Y(v);

                g.DrawLine(grille, zone.Left, y, zone.Right, y);

                // The label is centred vertically on its grid line and right-aligned against the
                // plot area.
                Texte(g, Format(v), police, new Rectangle(0, (int)y - police.Height / 2, largeurEchelle - 4, police.Height), couleurTexte,
                      TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }

            if (Donnees.Count > 0)
            {
                float pasX = (float)zone.Width / Donnees.Count;

                // Using <= draws Count+1 vertical lines, closing both sides of every bar slot.
                for (int i = 0; i <= Donnees.Count; i++)
                {
                    g.DrawLine(grille, zone.Left + (i * pasX), zone.Top, zone.Left + (i * pasX), zone.Bottom);
                }
            }
        }

        using (Pen axe = new(couleurTexte))
        {
            // The zero axis is drawn after the grid so that it sits on top of it.
            g.DrawLine(axe, zone.Left, Y(0), zone.Right, Y(0));
        }

        if (Donnees.Count > 0)
        {
            float pasX = (float)zone.Width / Donnees.Count;
            // A bar fills 60% of its slot and is at least 2 px wide; a 300 px zone with 5 entries
            // gives 60 px slots, 36 px bars and 12 px side gaps.
            float largeurBarre = Math.Max(2f, pasX * 0.6f);

            using SolidBrush pinceau = new(Couleur);

            for (int i = 0; i < Donnees.Count; i++)
            {
                (string étiquette, decimal valeur) = Donnees[i];

                float x = zone.Left + (i * pasX) + ((pasX - largeurBarre) / 2);

                float yZero = Y(0);
                float yVal = Y(valeur);

                // Taking the smaller Y as the top lets negative values hang below the axis, with
                // the absolute difference as the height.
                g.FillRectangle(pinceau, x, Math.Min(yZero, yVal), largeurBarre, Math.Abs(yVal - yZero));

                // La valeur flotte juste au-dessus de la barre, comme l'étiquette d'une colonne.
                Rectangle zoneValeur = new(zone.Left + (int)(i * pasX), 0, (int)pasX, police.Height);
                // For a negative bar, Min(yZero, yVal) is the axis, so the label sits just above
                // zero rather than at the bar's end.
                zoneValeur.Y = (int)Math.Min(yZero, yVal) - police.Height - 1;

                if (AfficheValeurs)
                {
                    Texte(g, TexteValeur(valeur), police, zoneValeur, couleurTexte,
                          TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                }

                // Category labels go under the zone and are clipped to their slot width, since the
                // text is drawn without wrapping.
                Texte(g, étiquette, police,
                    new Rectangle(zone.Left + (int)(i * pasX), zone.Bottom + 3, (int)pasX, hauteurEtiquette),
                    couleurTexte,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            }
        }

        return image;
    }

    private static string Format(decimal v) => Outils.Texte(Math.Round(v, 2));

    /// <summary>Écrit du texte en ClearType dans un rectangle, aligné selon les drapeaux donnés
    /// (centré, à droite, centré en hauteur, points de suspension).</summary>
    private static void Texte(Graphics g, string? t, Font f, Rectangle r, Color c, TextFormatFlags fl)
    {
        // The flags are translated into a StringFormat for DrawString. HorizontalCenter takes
        // precedence over Right, and flags other than these alignment and ellipsis ones have no
        // effect. The rendering hint stays set on the Graphics for later drawing.
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using StringFormat form = new(StringFormatFlags.NoWrap)
        {
            Alignment = (fl & TextFormatFlags.HorizontalCenter) != 0 ? StringAlignment.Center
                     : (fl & TextFormatFlags.Right) != 0 ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = (fl & TextFormatFlags.VerticalCenter) != 0 ? StringAlignment.Center : StringAlignment.Near,
            Trimming = (fl & TextFormatFlags.EndEllipsis) != 0 ? StringTrimming.EllipsisCharacter : StringTrimming.None,
            HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None
        };

        using SolidBrush pinceau = new(c);

        // A null text is drawn as an empty string.
        g.DrawString(t ?? "", f, pinceau, r, form);
    }

    /// <summary>Version au point d'un texte : écrit à partir du point donné, sans alignement.</summary>
    private static void Texte(Graphics g, string? t, Font f, Point p, Color c, TextFormatFlags fl)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using SolidBrush pinceau = new(c);

        // Here the flags argument is unused and no alignment applies; the text starts at the point
        // with typographic spacing.
        g.DrawString(t ?? "", f, pinceau, p, StringFormat.GenericTypographic);
    }

    /// <summary>Le texte d'une valeur : la mise en forme choisie par celui qui a fait le graphe,
    /// ou à défaut le nombre arrondi.</summary>
    private string TexteValeur(decimal v) => FormatValeur is null ? Format(v) : FormatValeur(v);

    /// <summary>
    /// Only reached with at least one series, which keeps the division by Series.Count below safe
    /// from zero.
    /// </summary>
    private Bitmap DessineSeries(int largeur, int hauteur)
    {
        Bitmap image = new(largeur, hauteur, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(image);
        g.Clear(Color.White);

        using Font police = new("Segoe UI", 8f);

        Color couleurTexte = Color.FromArgb(93, 94, 94);

        // An empty title takes only 4 px, and no title text is drawn.
        int hauteurTitre = Titre == "" ? 4 : PoliceTitre.Height + 6;

        if (Titre != "")
        {
            Texte(g, Titre, PoliceTitre, new Rectangle(0, 2, largeur, hauteurTitre), couleurTexte,
                  TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        // toutes les valeurs des séries, pour cadrer l'échelle
        List<decimal> toutes = Series.SelectMany(se => se.valeurs).ToList();

        decimal max = toutes.Count == 0 ? 0 : Math.Max(0, toutes.Max());
        decimal min = toutes.Count == 0 ? 0 : Math.Min(0, toutes.Min());

        decimal pas = Pas(max - min);
        decimal haut = pas == 0 ? 1 : Math.Ceiling(max / pas) * pas;
        decimal bas = pas == 0 ? 0 : Math.Floor(min / pas) * pas;
        if (haut == bas)
        {
            haut = bas + 1;
        }

        // la légende prend la place de sa plus longue entrée ; sinon le graphique la garde pour lui
        int largeurLégende = 0;
        if (Legende)
        {
            foreach ((string nom, Color _, List<decimal> _) in Series)
            {
                // Each legend entry needs its text width plus 26 px for the 14 px swatch and the
                // gaps around it.
                largeurLégende = Math.Max(largeurLégende, TextRenderer.MeasureText(nom, police).Width + 26);
            }
        }

        int largeurEchelle = Math.Max(
            TextRenderer.MeasureText(Format(haut), police).Width,
            TextRenderer.MeasureText(Format(bas), police).Width) + 8;

        int hauteurEtiquette = police.Height + 4;

        Rectangle zone = new(
            largeurEchelle,
            hauteurTitre + police.Height / 2 + 4,
            largeur - largeurEchelle - 8 - largeurLégende,
            hauteur - hauteurTitre - police.Height / 2 - 4 - hauteurEtiquette - 4);

        float Y(decimal v) => zone.Bottom - (float)((v - bas) / (haut - bas)) * zone.Height;
        if (zone.Width <= 0 || zone.Height <= 0)
        {
            return image;
        }

        // At least one slot, so pasX is defined even without categories; the grid then shows one
        // empty slot and no bars.
        int nombre = Math.Max(1, Categories.Count);
        float pasX = (float)zone.Width / nombre;

        // la grille d'abord, elle passe sous les barres
        using (Pen grille = new(Color.FromArgb(225, 225, 225)))
        {
            for (decimal v = bas; v <= haut + 0.0000001m && pas > 0; v += pas)
            {
                float y = Y(v);
                g.DrawLine(grille, zone.Left, y, zone.Right, y);
                Texte(g, Format(v), police, new Rectangle(0, (int)y - police.Height / 2, largeurEchelle - 4, police.Height),
                      couleurTexte, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }

            for (int i = 0; i <= nombre; i++)
            {
                g.DrawLine(grille, zone.Left + (i * pasX), zone.Top, zone.Left + (i * pasX), zone.Bottom);
            }
        }
        using (Pen axe = new(couleurTexte))
        {
            g.DrawLine(axe, zone.Left, Y(0), zone.Right, Y(0));
        }

        // les barres de chaque graduation, série par série
        float largeurChamp = pasX * 0.8f;
        // A group takes 80% of the slot, shared among the series; a 100 px slot with 4 series
        // gives 80 px groups and 20 px bars, starting 10 px into the slot.
        float largeurBarre = Math.Max(1, largeurChamp / Series.Count);

        for (int c = 0; c < Categories.Count; c++)
        {
            float debut = zone.Left + (c * pasX) + ((pasX - largeurChamp) / 2);
            for (int s = 0; s < Series.Count; s++)
            {
                var se = Series[s];
                // A missing value leaves a gap, but the later series keep their own position in
                // the group.
                if (c >= se.valeurs.Count)
                {
                    continue;
                }

                float x = debut + (s * largeurBarre);
                float yZero = Y(0);
                float yVal = Y(se.valeurs[c]);

                using SolidBrush pinceau = new(se.couleur);
                // One pixel less than the bar step leaves a thin gap between neighbouring bars.
                g.FillRectangle(pinceau, x, Math.Min(yZero, yVal), Math.Max(1, largeurBarre - 1), Math.Abs(yVal - yZero));
            }

            Texte(g, Categories[c], police,
                  new Rectangle(zone.Left + (int)(c * pasX), zone.Bottom + 3, (int)pasX, hauteurEtiquette),
                  couleurTexte, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // la légende, en haut à droite : une couleur et son nom, sans quoi deux séries se confondent
        if (Legende)
        {
            // The legend sits in the strip removed from the zone width, stacked downward from the
            // top of the plot.
            int x = largeur - largeurLégende;
            int y = zone.Top;

            foreach ((string nom, Color couleur, List<decimal> _) in Series)
            {
                using (SolidBrush pinceau = new(couleur))
                {
                    // The swatch is moved down 3 px so that it lines up with the text drawn beside
                    // it.
                    g.FillRectangle(pinceau, x, y + 3, 14, 10);
                }

                Texte(g, nom, police, new Point(x + 18, y), couleurTexte, TextFormatFlags.NoPrefix);
                y += police.Height + 4;
            }
        }

        return image;
    }

    /// <summary>Le pas entre deux graduations, rond en 1, 2 ou 5 fois une puissance de dix.</summary>
    private static decimal Pas(decimal etendue)
    {
        // An empty or negative range falls back to a step of 1.
        if (etendue <= 0)
        {
            return 1;
        }

        // Aims at about five intervals, rounded up to 1, 2, 5 or 10 times a power of ten; a range
        // of 730 gives 146, then p = 100 and x = 1.46, so the step is 200.
        double brut = (double)etendue / 5;
        double p = Math.Pow(10, Math.Floor(Math.Log10(brut)));
        double x = brut / p;

        return (decimal)((x <= 1 ? 1 : x <= 2 ? 2 : x <= 5 ? 5 : 10) * p);
    }
}
