using System.IO;

namespace ZalriTix.Commun;

/// <summary>
/// Dessin des champs d'un état sur une <see cref="Feuille"/>, avec la géométrie des blocs
/// (<see cref="BlocEtat"/>) : positions et tailles en mm, tailles de texte en points, en noir.
/// </summary>
public static class DessinEtat
{
    private static Font Fonte(string? police, float taille, bool gras)
        => new(police ?? BlocEtat.Police, taille, gras ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);

    /// <summary>Texte sur une ligne, dans le cadre x,y,l,h, avec les marges et le cadrage de
    /// BlocEtat.TexteDans ; ce qui dépasse du cadre est coupé.</summary>
    public static void TexteLigne(Feuille f, string texte, float taille, bool gras, float x, float y,
        float l, float h, CadrageH cadrage, CadrageV vertical, float dy, string police)
    {
        if (string.IsNullOrEmpty(texte))
            return;
        using var fonte = Fonte(police, taille, gras);
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = cadrage switch
            {
                CadrageH.Centre => StringAlignment.Center,
                CadrageH.Droite => StringAlignment.Far,
                _ => StringAlignment.Near
            },
            LineAlignment = vertical == CadrageV.Centre ? StringAlignment.Center : StringAlignment.Near,
            Trimming = StringTrimming.Character
        };
        var zone = new RectangleF(x + BlocEtat.MargeGauche,
            y + dy + (vertical == CadrageV.Haut ? BlocEtat.DecalageHaut : 0f),
            l - BlocEtat.MargeGauche - BlocEtat.MargeDroite, h);
        f.G.DrawString(texte, fonte, Brushes.Black, zone, format);
    }

    /// <summary>Rectangle plein (un trait), ou en tirets de la longueur donnée quand elle n'est pas nulle.</summary>
    public static void Rectangle(Feuille f, float x, float y, float l, float h, float tiret)
    {
        if (tiret <= 0f)
        {
            f.G.FillRectangle(Brushes.Black, x, y, l, h);
            return;
        }
        for (float t = 0; t < l; t += tiret * 2)
            f.G.FillRectangle(Brushes.Black, x + t, y, Math.Min(tiret, l - t), h);
    }

    /// <summary>Image ajustée au cadre, ses proportions gardées, calée en haut à gauche.</summary>
    public static void Image(Feuille f, byte[] octets, float x, float y, float l, float h)
    {
        if (octets is not { Length: > 0 })
            return;
        using var flux = new MemoryStream(octets);
        using var image = System.Drawing.Image.FromStream(flux);
        float echelle = Math.Min(l / image.Width, h / image.Height);
        f.G.DrawImage(image, x, y, image.Width * echelle, image.Height * echelle);
    }

    /// <summary>Code-barres 128 dans le cadre, modules au pas du périphérique, texte dessous si demandé.</summary>
    public static void CodeBarres(Feuille f, string texte, float x, float y, float l, float h, bool avecTexte)
    {
        var bar = BlocEtat.Barres(texte, l, f.Dpi);
        if (bar is null)
            return;
        var (x0, unite, motif) = bar.Value;
        float hBarres = avecTexte ? h - BlocEtat.HauteurTexteCodeBarres(h) : h;
        float xb = x + x0;
        bool noir = true;
        foreach (char ch in motif)
        {
            float w = (ch - '0') * unite;
            if (noir)
                f.G.FillRectangle(Brushes.Black, xb, y, w, hBarres);
            xb += w;
            noir = !noir;
        }
        if (avecTexte)
        {
            using var fonte = Fonte(BlocEtat.Police, BlocEtat.TailleTexte(h), false);
            f.G.DrawString(texte, fonte, Brushes.Black, x + x0, y + hBarres, StringFormat.GenericTypographic);
        }
    }

    /// <summary>Le texte coupé en lignes, entre les mots, pour tenir dans la largeur (mm) ;
    /// les retours à la ligne du texte sont gardés.</summary>
    public static List<string> Lignes(Feuille f, string texte, float taille, bool gras, float largeur, string police)
    {
        var lignes = new List<string>();
        using var fonte = Fonte(police, taille, gras);
        foreach (string paragraphe in (texte ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string ligne = "";
            foreach (string mot in paragraphe.Split(' '))
            {
                string essai = ligne == "" ? mot : ligne + " " + mot;
                if (ligne != "" && f.G.MeasureString(essai, fonte, PointF.Empty, StringFormat.GenericTypographic).Width > largeur)
                {
                    lignes.Add(ligne);
                    ligne = mot;
                }
                else
                {
                    ligne = essai;
                }
            }
            lignes.Add(ligne);
        }
        return lignes;
    }
}
