// Stand-in : QuestPDF (non servi ici), le dessin SVG et les couleurs. Le SVG lu est celui que les états
// écrivent : svg (width, height, viewBox), g, defs/clipPath de rectangles, rect, line, path (M, L, H, V, Z),
// fill, stroke, stroke-width, stroke-dasharray, clip-path="url(#id)". Il est dessiné en vectoriel par PDFsharp.
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Drawing;

namespace QuestPDF.Elements
{
    /// <summary>Couleurs « #RGB », « #RRGGBB », « #AARRGGBB », black, white, none.</summary>
    internal static class Toile
    {
        public static XColor? Couleur(string? texte)
        {
            var s = texte?.Trim() ?? "";
            switch (s.ToLowerInvariant())
            {
                // Named colors other than black and white, and the rgb() form, throw a
                // FormatException here. The Skia-based SVG rendering behind QuestPDF accepts them
                // in fill and stroke.
                case "" or "none" or "transparent": return null;
                case "black": return XColor.FromArgb(255, 0, 0, 0);
                case "white": return XColor.FromArgb(255, 255, 255, 255);
            }
            if (s[0] != '#')
                throw new FormatException("Couleur non reconnue : " + texte);
            var h = s.Substring(1);
            if (h.Length == 3)
                h = string.Concat(h.Select(c => $"{c}{c}"));
            var v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return h.Length switch
            {
                6 => XColor.FromArgb(255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255),
                8 => XColor.FromArgb((int)(v >> 24) & 255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255),
                _ => throw new FormatException("Couleur non reconnue : " + texte)
            };
        }

        public static XBrush? Pinceau(string? couleur) => Couleur(couleur) is { } c ? new XSolidBrush(c) : null;

        /// <summary>Un trait ; les tirets sont des longueurs (comme en SVG), PDFsharp les veut en épaisseurs de trait.</summary>
        public static XPen? Stylo(string? couleur, double epaisseur, double[]? tirets)
        {
            if (Couleur(couleur) is not { } c || epaisseur <= 0)
                return null;
            var stylo = new XPen(c, epaisseur);
            if (tirets is { Length: > 0 } && tirets.Any(t => t > 0))
            {
                stylo.DashStyle = XDashStyle.Custom;
                stylo.DashPattern = tirets.Select(t => t / epaisseur).ToArray();
            }
            return stylo;
        }
    }

    internal sealed class SvgElement : Element
    {
        private readonly float _largeur, _hauteur;   // taille propre, en points
        private readonly float _vx, _vy, _vl, _vh;   // viewBox
        private readonly List<Forme> _formes = [];

        private abstract class Forme
        {
            public List<List<XRect>> Decoupes = [];
            public string? Remplissage;
            public string? Trait;
            public double Epaisseur = 1;
            public double[]? Tirets;

            public abstract void Dessine(XGraphics g, XBrush? pinceau, XPen? stylo);
        }

        private sealed class Rectangle : Forme
        {
            public double X, Y, L, H;

            public override void Dessine(XGraphics g, XBrush? pinceau, XPen? stylo)
            {
                if (L <= 0 || H <= 0) return;
                if (pinceau is not null) g.DrawRectangle(pinceau, X, Y, L, H);
                if (stylo is not null) g.DrawRectangle(stylo, X, Y, L, H);
            }
        }

        private sealed class Segment : Forme
        {
            public double X1, Y1, X2, Y2;

            public override void Dessine(XGraphics g, XBrush? pinceau, XPen? stylo)
            {
                if (stylo is not null) g.DrawLine(stylo, X1, Y1, X2, Y2);
            }
        }

        private sealed class Chemin : Forme
        {
            public readonly List<(List<XPoint> Points, bool Ferme)> Figures = [];

            public override void Dessine(XGraphics g, XBrush? pinceau, XPen? stylo)
            {
                var chemin = new XGraphicsPath { FillMode = XFillMode.Winding };
                foreach (var (points, ferme) in Figures.Where(f => f.Points.Count > 1))
                {
                    chemin.StartFigure();
                    chemin.AddLines(points.ToArray());
                    if (ferme) chemin.CloseFigure();
                }
                if (pinceau is not null && stylo is not null) g.DrawPath(stylo, pinceau, chemin);
                else if (pinceau is not null) g.DrawPath(pinceau, chemin);
                else if (stylo is not null) g.DrawPath(stylo, chemin);
            }
        }

        public SvgElement(string texte)
        {
            var racine = XElement.Parse(texte);
            var vb = Nombres(Attr(racine, "viewBox"));
            var l = Longueur(Attr(racine, "width"));
            var h = Longueur(Attr(racine, "height"));
            if (vb.Count == 4)
                (_vx, _vy, _vl, _vh) = ((float)vb[0], (float)vb[1], (float)vb[2], (float)vb[3]);
            else
                (_vx, _vy, _vl, _vh) = (0, 0, l ?? 100, h ?? 100);
            _largeur = l ?? _vl;
            _hauteur = h ?? _vh;

            var decoupes = racine.Descendants().Where(e => e.Name.LocalName == "clipPath")
                .ToDictionary(e => Attr(e, "id") ?? "", e => e.Elements().Where(r => r.Name.LocalName == "rect")
                    .Select(r => new XRect(N(r, "x"), N(r, "y"), N(r, "width"), N(r, "height"))).ToList());
            Parcourt(racine, new Heritage("black", null, 1, null, []), decoupes);
        }

        private sealed record Heritage(string? Remplissage, string? Trait, double Epaisseur, double[]? Tirets,
            List<List<XRect>> Decoupes);

        private void Parcourt(XElement e, Heritage h, Dictionary<string, List<XRect>> decoupes)
        {
            var decoupe = Attr(e, "clip-path") is { } cp && cp.StartsWith("url(#") && decoupes.TryGetValue(cp.Substring(5).TrimEnd(')'), out var d)
                ? h.Decoupes.Append(d).ToList()
                : h.Decoupes;
            // Only fill, stroke, stroke-width, stroke-dasharray and clip-path pass down to
            // children. Transform, opacity and fill-opacity are ignored here, while QuestPDF's
            // Skia-based SVG rendering applies them.
            h = new Heritage(
                Attr(e, "fill") ?? h.Remplissage,
                Attr(e, "stroke") ?? h.Trait,
                Attr(e, "stroke-width") is { } sw ? Nombres(sw)[0] : h.Epaisseur,
                Attr(e, "stroke-dasharray") is { } da ? (da == "none" ? null : Nombres(da).ToArray()) : h.Tirets,
                decoupe);

            Forme? forme = null;
            switch (e.Name.LocalName)
            {
                case "svg":
                case "g":
                    foreach (var enfant in e.Elements())
                        Parcourt(enfant, h, decoupes);
                    return;
                case "rect":
                    forme = new Rectangle { X = N(e, "x"), Y = N(e, "y"), L = N(e, "width"), H = N(e, "height") };
                    break;
                case "line":
                    forme = new Segment { X1 = N(e, "x1"), Y1 = N(e, "y1"), X2 = N(e, "x2"), Y2 = N(e, "y2") };
                    break;
                case "path":
                    forme = LitChemin(Attr(e, "d") ?? "");
                    break;
            }
            // circle, ellipse, polygon, polyline and text elements are skipped without drawing
            // anything here, whereas QuestPDF's SVG support renders them.
            if (forme is null)
                return; // defs, clipPath... : rien à dessiner
            forme.Remplissage = h.Remplissage;
            forme.Trait = h.Trait;
            forme.Epaisseur = h.Epaisseur;
            forme.Tirets = h.Tirets;
            forme.Decoupes = h.Decoupes;
            _formes.Add(forme);
        }

        /// <summary>Les commandes M, L, H, V, Z (et leurs formes relatives).</summary>
        private static Chemin LitChemin(string d)
        {
            var chemin = new Chemin();
            List<XPoint>? figure = null;
            double x = 0, y = 0, x0 = 0, y0 = 0;
            var commande = 'M';
            var i = 0;

            while (true)
            {
                while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ','))
                    i++;
                if (i >= d.Length)
                    break;
                if (char.IsLetter(d[i]) && d[i] != 'e' && d[i] != 'E')
                {
                    commande = d[i++];
                    if (commande is 'Z' or 'z')
                    {
                        if (figure is not null)
                            chemin.Figures[^1] = (figure, true);
                        (x, y) = (x0, y0);
                        figure = null;
                    }
                    continue;
                }
                var relatif = char.IsLower(commande);
                switch (char.ToUpperInvariant(commande))
                {
                    case 'M':
                        var mx = Nombre(d, ref i); var my = Nombre(d, ref i);
                        (x, y) = relatif ? (x + mx, y + my) : (mx, my);
                        (x0, y0) = (x, y);
                        figure = [new XPoint(x, y)];
                        chemin.Figures.Add((figure, false));
                        commande = relatif ? 'l' : 'L'; // les paires suivantes sont des L
                        break;
                    case 'L':
                        var lx = Nombre(d, ref i); var ly = Nombre(d, ref i);
                        (x, y) = relatif ? (x + lx, y + ly) : (lx, ly);
                        Point(chemin, ref figure, x, y);
                        break;
                    case 'H':
                        var hx = Nombre(d, ref i);
                        x = relatif ? x + hx : hx;
                        Point(chemin, ref figure, x, y);
                        break;
                    case 'V':
                        var vy = Nombre(d, ref i);
                        y = relatif ? y + vy : vy;
                        Point(chemin, ref figure, x, y);
                        break;
                    default:
                        // Curve and arc commands (C, S, Q, T, A) throw here, whereas QuestPDF's
                        // SVG rendering draws them.
                        throw new NotSupportedException("Commande SVG non prise en charge : " + commande);
                }
            }
            return chemin;
        }

        private static void Point(Chemin chemin, ref List<XPoint>? figure, double x, double y)
        {
            if (figure is null)
            {
                figure = [chemin.Figures.Count > 0 && chemin.Figures[^1].Points.Count > 0 ? chemin.Figures[^1].Points[0] : new XPoint(0, 0)];
                chemin.Figures.Add((figure, false));
            }
            figure.Add(new XPoint(x, y));
        }

        private static double Nombre(string d, ref int i)
        {
            while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ','))
                i++;
            var debut = i;
            if (i < d.Length && (d[i] == '-' || d[i] == '+'))
                i++;
            while (i < d.Length && (char.IsDigit(d[i]) || d[i] == '.' || ((d[i] == 'e' || d[i] == 'E') && i > debut)
                                    || ((d[i] == '-' || d[i] == '+') && (d[i - 1] == 'e' || d[i - 1] == 'E'))))
                i++;
            return double.Parse(d.Substring(debut, i - debut), CultureInfo.InvariantCulture);
        }

        private static string? Attr(XElement e, string nom) => e.Attribute(nom)?.Value;

        private static double N(XElement e, string nom) => Attr(e, nom) is { } v ? Nombres(v)[0] : 0;

        private static List<double> Nombres(string? texte)
        {
            var liste = new List<double>();
            if (texte is null) return liste;
            foreach (var t in texte.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
            {
                var n = new string(t.TakeWhile(c => char.IsDigit(c) || c is '.' or '-' or '+' or 'e' or 'E').ToArray());
                liste.Add(double.Parse(n, CultureInfo.InvariantCulture));
            }
            return liste;
        }

        /// <summary>Longueur SVG en points : mm, cm, in, pt ; sans unité (ou px), la valeur est prise en points.</summary>
        private static float? Longueur(string? texte)
        {
            if (string.IsNullOrWhiteSpace(texte)) return null;
            var t = texte!.Trim();
            var facteur = t.EndsWith("mm") ? 72 / 25.4 : t.EndsWith("cm") ? 72 / 2.54 : t.EndsWith("in") ? 72 : 1;
            return (float)(Nombres(t)[0] * facteur);
        }

        /// <summary>Taille dans la place : le dessin entier, proportions gardées.</summary>
        private (float L, float H) Taille(float largeur, float hauteur) => ImageElement.Proportions(_largeur, _hauteur, largeur, hauteur);

        public override Mesure Mesure(float largeur, float hauteur)
        {
            var (l, h) = Taille(largeur, hauteur);
            return Elements.Mesure.Entier(l, h);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            if (Gfx is not { } g)
                return;
            var (l, h) = Taille(largeur, hauteur);
            // viewBox : mise à l'échelle uniforme, centrée (preserveAspectRatio xMidYMid meet), découpée au cadre.
            var e = Math.Min(l / _vl, h / _vh);
            var state = g.Save();
            g.IntersectClip(new XRect(x, y, l, h));
            g.TranslateTransform(x + (l - _vl * e) / 2, y + (h - _vh * e) / 2);
            g.ScaleTransform(e, e);
            g.TranslateTransform(-_vx, -_vy);
            foreach (var f in _formes)
            {
                var etat = f.Decoupes.Count > 0 ? g.Save() : null;
                foreach (var rects in f.Decoupes)
                {
                    var zone = new XGraphicsPath();
                    foreach (var r in rects)
                        zone.AddRectangle(r);
                    g.IntersectClip(zone);
                }
                f.Dessine(g, Toile.Pinceau(f.Remplissage), Toile.Stylo(f.Trait, f.Epaisseur, f.Tirets));
                if (etat is not null)
                    g.Restore(etat);
            }
            g.Restore(state);
        }
    }
}
