using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Commun;

/// <summary>
/// Réplique géométrique des blocs état Telralor (sources WinDev « DEF_...crd »).
/// Chaque bloc a une hauteur fixe en mm ; les champs sont posés en coordonnées
/// absolues (x, y mm) à partir du haut-gauche du bloc, sur la zone utile de la
/// page. QuestPDF superpose les champs dans un même conteneur contraint.
/// </summary>
public sealed class BlocEtat
{
    public const string Police = "Arial";
    /// <summary>Marge intérieure gauche du texte dans son cadre (mm).</summary>
    public const float MargeGauche = 1f;
    /// <summary>Marge intérieure droite du texte dans son cadre (mm).</summary>
    public const float MargeDroite = 0.87f;
    /// <summary>Texte vertical : ligne ~0,25 mm plus haute que dans le
    /// bloc déclaré.</summary>
    public const float DecalageHaut = -0.25f;
    /// <summary>Coefficient d'interligne.</summary>
    public const float Interligne = 1.125f;
    /// <summary>Marge haute du texte extensible dans son cadre (mm).</summary>
    public const float AutoHaut = 1.22f;
    public const float AutoBas = 0.9f;

    /// <summary>Hauteur d'une ligne de texte en mm selon la taille et la
    /// police.</summary>
    public static float HauteurLigne(float taille, string police = Police)
        => taille * PolicesEtat.De(police).Interligne * 25.4f / 72f;

    /// <summary>Hauteur totale d'un bloc auto à une ligne.</summary>
    public static float HauteurAuto(float taille, string police = Police)
        => AutoHaut + HauteurLigne(taille, police) + AutoBas;

    /// <summary>Texte CORPS_LIGNE centré verticalement (corps haut + corps bas).</summary>
    public const float CorpsHaut = 1.18f;
    public const float CorpsBas = 0.81f;

    /// <summary>Trait de tirets : 0,254 mm plein puis 0,254 mm vide.</summary>
    public const float Tiret = 0.254f;

    /// <summary>Taille des chiffres du code-barres en points à hauteur de
    /// références (11 mm mesurés).</summary>
    public const float TailleTexteCodeBarres = 4.2f;

    /// <summary>
    /// Declared block height in mm. With an extensible text it is only a minimum, because the block
    /// can grow.
    /// </summary>
    public float Hauteur { get; }
    /// <summary>Largeur utile de la page en mm (zone hachurée WinDev), id_32='5'.</summary>
    public float LargeurUtile { get; }

    private readonly List<Champ> _champs = [];
    /// <summary>Texte extensible : sa hauteur est déterminée par le contenu,
    /// un texte plus long agrandit le bloc.</summary>
    private ChampExtensible? _extensible;

    /// <summary>
    /// The usable width defaults to 73 mm. It only limits the extensible text's width in the PDF
    /// rendering.
    /// </summary>
    public BlocEtat(float hauteurMm, float largeurUtile = 73f)
    {
        Hauteur = hauteurMm;
        LargeurUtile = largeurUtile;
    }

    /// <summary>Texte mono-ligne dans le cadre x,y,l,h (mm), aligné dans
    /// le cadre selon Cadrage (gauche/centre/droite) et vertical.</summary>
    public BlocEtat Texte(float x, float y, float l, float h, string texte,
        float taille, bool gras = false,
        CadrageH cadrage = CadrageH.Gauche,
        CadrageV vertical = CadrageV.Centre,
        float dy = 0f, string police = Police)
    {
        // A null text is stored as an empty string, so rendering never receives null.
        _champs.Add(new ChampTexte(x, y, l, h, texte ?? "", taille, gras,
            cadrage, vertical, dy, police));
        return this;
    }

    /// <summary>Texte extensible (id_7 dans les blocs auto) : hauteur
    /// déterminée par le contenu plutôt que par le cadre déclaré.</summary>
    public BlocEtat TexteExtensible(float x, float y, float l, float h, string texte,
        float taille, bool gras = false,
        CadrageH cadrage = CadrageH.Gauche, float dy = 0f, string police = Police)
    {
        // A block holds at most one extensible text, so a second call replaces the first.
        _extensible = new ChampExtensible(x, y, l, h, texte ?? "", taille, gras, cadrage, dy, police);
        return this;
    }

    /// <summary>Trait plein ou en tirets.</summary>
    public BlocEtat Trait(float x, float y, float l, float epaisseurMm, bool tirets = false)
    {
        _champs.Add(new ChampTrait(x, y, l, epaisseurMm, tirets));
        return this;
    }

    public BlocEtat Image(float x, float y, float l, float h, byte[] image)
    {
        // A null or empty image is ignored, and no field is added.
        if (image is { Length: > 0 })
            _champs.Add(new ChampImage(x, y, l, h, image));
        return this;
    }

    public BlocEtat CodeBarres(float x, float y, float l, float h, string texte,
        bool avecTexte = true)
    {
        // An empty code adds no field, so no empty barcode frame is drawn.
        if (!string.IsNullOrEmpty(texte))
            _champs.Add(new ChampCodeBarres(x, y, l, h, texte, avecTexte));
        return this;
    }

    /// <summary>Rendu QuestPDF : conteneur de hauteur fixe, champs superposés.</summary>
    public void Compose(IContainer c)
    {
        if (_extensible is null)
        {
            Champs(c.Height(Hauteur, Unit.Millimetre));
            return;
        }

        // Texte extensible : les champs fixes au-dessus, puis le texte dont
        // la hauteur peut dépasser le cadre déclaré.
        var extensible = _extensible;
        c.MinHeight(Hauteur, Unit.Millimetre).Column(col =>
        {
            // This strip reserves the height from the block top down to the extensible text's Y.
            // The fixed fields are layered inside it.
            col.Item().Height(extensible.Y, Unit.Millimetre).Element(Champs);
            // Texte aligné en haut du cadre, avec les marges haute et basse.
            col.Item()
                .PaddingLeft(extensible.X, Unit.Millimetre)
                .Width(Math.Min(extensible.L, LargeurUtile - extensible.X), Unit.Millimetre)
                .MinHeight(extensible.H, Unit.Millimetre)
                .PaddingTop(AutoHaut + extensible.Dy, Unit.Millimetre)
                .PaddingBottom(Math.Max(0f, AutoBas - extensible.Dy), Unit.Millimetre)
                .Element(e => TexteDans(e, extensible.Texte, extensible.Taille, extensible.Gras,
                    extensible.Cadrage, CadrageV.Haut, 0, extensible.Police));
        });
    }

    private void Champs(IContainer c)
    {
        c.Layers(couches =>
        {
            // QuestPDF needs exactly one primary layer, which sizes the stack. Here it is empty
            // and only carries the container's fixed size.
            couches.PrimaryLayer();
            foreach (var champ in _champs)
            {
                // The layer is unconstrained so each field is placed by absolute translation from
                // the block's top-left, independent of the other fields.
                var conteneur = couches.Layer()
                    .Unconstrained()
                    .TranslateX(champ.X, Unit.Millimetre)
                    .TranslateY(champ.Y, Unit.Millimetre)
                    .Width(champ.L, Unit.Millimetre)
                    .Height(champ.H, Unit.Millimetre);

                switch (champ)
                {
                    case ChampTexte t:
                        // The extra vertical shift is applied only when Dy is non-zero.
                        TexteDans(t.Dy == 0 ? conteneur
                            : conteneur.TranslateY(t.Dy, Unit.Millimetre),
                            t.Texte, t.Taille, t.Gras, t.Cadrage, t.Vertical,
                            maxLignes: 1, police: t.Police);
                        break;
                    case ChampTrait tr:
                        if (tr.Tirets)
                            conteneur.Svg(SvgTirets(tr.L, tr.H));
                        else
                            conteneur.Background(QuestPDF.Helpers.Colors.Black);
                        break;
                    case ChampImage im:
                        conteneur.Image(im.Image).FitArea();
                        break;
                    case ChampCodeBarres cb:
                        CodeBarresPdf(conteneur, cb.Texte, cb.L, cb.H, cb.AvecTexte);
                        break;
                }
            }
        });
    }

    /// <summary>Motif de tirets en SVG (0,254 mm plein, 0,254 mm vide).</summary>
    private static string SvgTirets(float l, float h)
    {
        // Invariant formatting keeps a dot as the decimal separator in the SVG, whatever the
        // current culture.
        var svg = new System.Text.StringBuilder(FormattableString.Invariant(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{l}mm\" height=\"{h}mm\" viewBox=\"0 0 {l} {h}\">"));
        // The pitch is two dashes (0.508 mm), and the last dash is cut to the remaining length.
        // For example, l = 1 mm gives dashes at 0 and 0.508 mm, each 0.254 mm wide.
        for (float x = 0; x < l; x += Tiret * 2)
            svg.Append(FormattableString.Invariant(
                $"<rect x=\"{x:0.####}\" y=\"0\" width=\"{Math.Min(Tiret, l - x):0.####}\" height=\"{h:0.####}\" fill=\"black\"/>"));
        return svg.Append("</svg>").ToString();
    }

    /// <summary>Culture française : la virgule est le séparateur décimal.</summary>
    public static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Texte mono-ligne aligné et cadré dans le conteneur courant.
    /// <paramref name="police"/> et <paramref name="couleur"/> (#RRGGBB)
    /// portent les couleurs de configuration (FORMTICKET_REFADRESSE…).</summary>
    public static void TexteDans(IContainer c, string texte, float taille, bool gras,
        CadrageH cadrage, CadrageV vertical, int maxLignes,
        string police = Police, string? couleur = null)
    {
        c = c.PaddingLeft(MargeGauche, Unit.Millimetre)
             .PaddingRight(MargeDroite, Unit.Millimetre);
        // Top alignment also lifts the text by DecalageHaut (-0.25 mm). Centred text is not
        // shifted.
        c = vertical == CadrageV.Centre
            ? c.AlignMiddle()
            : c.TranslateY(DecalageHaut, Unit.Millimetre).AlignTop();
        c = cadrage switch
        {
            CadrageH.Centre => c.AlignCenter(),
            CadrageH.Droite => c.AlignRight(),
            _ => c.AlignLeft()
        };

        var t = c.Text(texte ?? "")
            .FontFamily(police ?? Police)
            .FontSize(taille);
        if (gras) t.Bold();
        if (couleur is not null) t.FontColor(couleur);
        t.LineHeight(PolicesEtat.De(police).Interligne);
        // A single-line text may break anywhere, and the clamp then keeps only the first line with
        // no ellipsis. A maxLignes of 0 or less applies no clamp.
        if (maxLignes == 1) t.WrapAnywhere();
        if (maxLignes > 0)
#pragma warning disable QDOC001
            t.ClampLines(maxLignes, "");
#pragma warning restore QDOC001
    }

    /// <summary>Dessine le bloc dans une feuille de référence, à l'origine
    /// (0, <paramref name="yMm"/>) : texte, traits, images, code-barres,
    /// puis le texte extensible ligne par ligne. Retourne la hauteur
    /// effective du bloc en mm.</summary>
    public float Dessine(Feuille f, float yMm)
    {
        foreach (var champ in _champs)
        {
            switch (champ)
            {
                case ChampTexte t:
                    DessinEtat.TexteLigne(f, t.Texte, t.Taille, t.Gras, t.X, yMm + t.Y,
                        t.L, t.H, t.Cadrage, t.Vertical, t.Dy, t.Police);
                    break;
                case ChampTrait tr:
                    // A dash length of 0 asks for a solid line.
                    DessinEtat.Rectangle(f, tr.X, yMm + tr.Y, tr.L, tr.H,
                        tr.Tirets ? Tiret : 0f);
                    break;
                case ChampImage im:
                    DessinEtat.Image(f, im.Image, im.X, yMm + im.Y, im.L, im.H);
                    break;
                case ChampCodeBarres cb:
                    DessinEtat.CodeBarres(f, cb.Texte, cb.X, yMm + cb.Y, cb.L, cb.H,
                        cb.AvecTexte);
                    break;
            }
        }
        if (_extensible is null)
            return Hauteur;

        // Texte extensible : découpé en lignes sur la largeur du cadre, la
        // hauteur du bloc s'allonge selon le nombre de lignes.
        var extensible = _extensible;
        // The wrap width is the frame width minus the left (1 mm) and right margins, so the lines
        // fit the inner text area.
        var lignes = DessinEtat.Lignes(f, extensible.Texte, extensible.Taille, extensible.Gras, extensible.L - 1f - MargeDroite, extensible.Police);
        float hLigne = HauteurLigne(extensible.Taille, extensible.Police);
        float yTexte = yMm + extensible.Y + AutoHaut + extensible.Dy;
        for (int k = 0; k < lignes.Count; k++)
            DessinEtat.TexteLigne(f, lignes[k], extensible.Taille, extensible.Gras, extensible.X,
                yTexte + k * hLigne, extensible.L, hLigne, extensible.Cadrage, CadrageV.Haut, 0f, extensible.Police);

        // For example, Y = 5, H = 4 and three lines of 3.97 mm give 5 + (1.22 + 11.91 + 0.9) ≈
        // 19.03 mm. With no lines, the text part is max(H, 2.12 mm).
        return Math.Max(Hauteur, extensible.Y + Math.Max(extensible.H,
            AutoHaut + lignes.Count * hLigne + AutoBas));
    }

    public static string Euro(decimal v) => Globales.Montant(v);
    /// <summary>
    /// For example, 1234.5 gives "1 234,50", using the French group and decimal separators.
    /// </summary>
    public static string Montant(decimal v) => v.ToString("#,##0.00", Fr);
    /// <summary>Quantité/prix WinDev « Auto-with-comma » : décimales utiles
    /// seulement (51,55 mais 12).</summary>
    public static string Nombre(decimal v) => v.ToString("0.######", Fr);

    /// <summary>Taille en points du texte sous le code-barres, proportionnelle
    /// à la hauteur du champ.</summary>
    public static float TailleTexte(float hauteurMm)
        => TailleTexteCodeBarres * hauteurMm / 11f;

    public static float HauteurTexteCodeBarres(float hauteurMm)
        => TailleTexte(hauteurMm) * 25.4f / 72f * 1.06f;

    /// <summary>Code-barres 128 : décalage gauche, largeur de module en mm
    /// (arrondie au pas du périphérique) et motif des largeurs de barres.
    /// Retourne null si le texte n'a pas de motif.</summary>
    public static (float X0, float UniteMm, string Motif)? Barres(string texte,
        float largeurMm, float dpi)
    {
        string? motif = CodeBarre128.Motif(texte);
        if (motif is null) return null;
        // Each pattern character is read as a digit width in modules, so the sum is the total
        // width in modules.
        int modules = motif.Sum(ch => ch - '0');
        float pasDevice = 25.4f / dpi;
        // The module is rounded down to a whole number of device dots so every bar has the same
        // printed width. For example, at 600 dpi a dot is about 0.0423 mm. A 40 mm field of 100
        // modules gives floor(9.45) = 9 dots, about 0.381 mm, which leaves (40 − 38.1) / 2 = 0.95
        // mm of left offset.
        float unite = (float)Math.Floor(largeurMm / modules / pasDevice) * pasDevice;
        // When the field is narrower than one dot per module, the floor gives 0, so the unrounded
        // width is used instead.
        if (unite <= 0f) unite = largeurMm / modules;
        return ((largeurMm - modules * unite) / 2f, unite, motif);
    }

    private static void CodeBarresPdf(IContainer c, string texte, float largeurMm,
        float hauteurMm, bool avecTexte)
    {
        // The PDF is rounded to a 600 dpi grid.
        var bar = Barres(texte, largeurMm, 600f);
        if (bar is null) return;
        var (x0, unite, motif) = bar.Value;
        // With text, the bars give up the height of the text line beneath them.
        float hBarres = avecTexte ? hauteurMm - HauteurTexteCodeBarres(hauteurMm) : hauteurMm;
        var svg = new System.Text.StringBuilder(FormattableString.Invariant(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{largeurMm}mm\" height=\"{hBarres}mm\" viewBox=\"0 0 {largeurMm} {hBarres}\">"));
        float x = x0;
        bool noir = true;
        // Widths alternate bar then space, starting with a bar. Only the bars are drawn.
        foreach (char ch in motif)
        {
            float w = (ch - '0') * unite;
            if (noir)
                svg.Append(FormattableString.Invariant(
                    $"<rect x=\"{x:0.####}\" y=\"0\" width=\"{w:0.####}\" height=\"{hBarres:0.####}\" fill=\"black\"/>"));
            x += w;
            noir = !noir;
        }
        svg.Append("</svg>");

        // Texte aligné sur la première barre, sous les barres.
        c.Column(col =>
        {
            col.Item().Height(hBarres, Unit.Millimetre).Svg(svg.ToString());
            if (avecTexte)
            {
                float te = TailleTexte(hauteurMm);
                // The left padding x0 aligns the text on the first bar.
                col.Item().PaddingLeft(x0, Unit.Millimetre).Text(texte)
                    .FontFamily(Police).FontSize(te).LineHeight(1);
            }
        });
    }

    private abstract record Champ(float X, float Y, float L, float H);

    private sealed record ChampTexte(float X, float Y, float L, float H, string Texte,
        float Taille, bool Gras, CadrageH Cadrage, CadrageV Vertical, float Dy, string Police)
        : Champ(X, Y, L, H);

    private sealed record ChampTrait(float X, float Y, float L, float H, bool Tirets)
        : Champ(X, Y, L, H);

    private sealed record ChampImage(float X, float Y, float L, float H, byte[] Image)
        : Champ(X, Y, L, H);

    private sealed record ChampCodeBarres(float X, float Y, float L, float H, string Texte,
        bool AvecTexte) : Champ(X, Y, L, H);

    private sealed record ChampExtensible(float X, float Y, float L, float H, string Texte,
        float Taille, bool Gras, CadrageH Cadrage, float Dy, string Police)
        : Champ(X, Y, L, H);
}
