// Stand-in : QuestPDF (non servi ici), le moteur de mise en page (espace QuestPDF.Elements, interne).
// Chaque élément se mesure dans la place offerte (tout tient, une partie tient, rien ne tient) puis se
// dessine ; les éléments qui passent d'une page à l'autre (colonne, tableau, texte) retiennent où ils en sont.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Lays out a tree of boxes onto pages in two steps per element. Mesure reports how much of the
    /// offered width and height the content needs, and whether all of it, part of it or none of it
    /// fits. Dessine then draws at a position through the PDFsharp XGraphics held in the per-thread
    /// Contexte, which is null when pages are only being counted. Column, row and table keep a
    /// cursor of what they have already drawn, so a Dessine that ends in a partial fit resumes
    /// there on the next page, while Mesure does not advance those cursors. Raz rewinds them, and
    /// Couches, Decoration and the table header call it before each redraw so that repeated parts
    /// start again from the top on every page.
    /// </summary>
    internal enum Genre
    {
        Entier,   // tout tient
        Partiel,  // une partie tient, la suite va à la page suivante
        Renvoi    // rien ne tient ici
    }

    internal readonly struct Mesure
    {
        public readonly float Largeur;
        public readonly float Hauteur;
        public readonly Genre Genre;

        private Mesure(float largeur, float hauteur, Genre genre)
        {
            Largeur = largeur;
            Hauteur = hauteur;
            Genre = genre;
        }

        public static Mesure Entier(float largeur, float hauteur) => new(largeur, hauteur, Genre.Entier);
        public static Mesure Partiel(float largeur, float hauteur) => new(largeur, hauteur, Genre.Partiel);
        public static Mesure Renvoi => new(0, 0, Genre.Renvoi);

        public Mesure Taille(float largeur, float hauteur) => new(largeur, hauteur, Genre);
    }

    /// <summary>La page en cours : style de la page, numéros, et la surface PDF (null pendant le
    /// passage qui ne fait que compter les pages).</summary>
    internal sealed class Contexte
    {
        [ThreadStatic] private static Contexte? _courant;
        public static Contexte Courant => _courant ??= new Contexte();

        public TextStyle StylePage = TextStyle.Vide;
        public int NumeroPage = 1;
        public int TotalPages;
        public XGraphics? Gfx;
    }

    internal abstract class Element
    {
        /// <summary>Tolérance des comparaisons de longueurs (points).</summary>
        public const float Eps = 0.01f;

        public abstract Mesure Mesure(float largeur, float hauteur);
        public abstract void Dessine(float x, float y, float largeur, float hauteur);

        /// <summary>Revient au début (en-têtes et pieds, redessinés à chaque page).</summary>
        public virtual void Raz()
        {
        }

        protected static XGraphics? Gfx => Contexte.Courant.Gfx;

        protected static float Min(float a, float? b) => b is { } v ? Math.Min(a, v) : a;
    }

    /// <summary>Une place : elle reçoit un seul élément (IContainer).</summary>
    internal class Conteneur : Element, IContainer
    {
        public Element? Enfant;

        public override Mesure Mesure(float largeur, float hauteur)
            => Enfant?.Mesure(largeur, hauteur) ?? Elements.Mesure.Entier(0, 0);

        public override void Dessine(float x, float y, float largeur, float hauteur)
            => Enfant?.Dessine(x, y, largeur, hauteur);

        public override void Raz() => Enfant?.Raz();
    }

    internal sealed class Marge : Conteneur
    {
        public float Gauche, Haut, Droite, Bas;

        public override Mesure Mesure(float largeur, float hauteur)
        {
            var l = largeur - Gauche - Droite;
            var h = hauteur - Haut - Bas;
            if (l < -Eps || h < -Eps)
                return Elements.Mesure.Renvoi;
            var m = base.Mesure(Math.Max(0, l), Math.Max(0, h));
            return m.Genre == Genre.Renvoi ? m : m.Taille(m.Largeur + Gauche + Droite, m.Hauteur + Haut + Bas);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
            => base.Dessine(x + Gauche, y + Haut, Math.Max(0, largeur - Gauche - Droite), Math.Max(0, hauteur - Haut - Bas));
    }

    /// <summary>Largeur et hauteur imposées, ou hauteur minimale.</summary>
    internal sealed class Contrainte : Conteneur
    {
        public float? LargeurMin, LargeurMax, HauteurMin, HauteurMax;

        public override Mesure Mesure(float largeur, float hauteur)
        {
            if (LargeurMin > largeur + Eps || HauteurMin > hauteur + Eps)
                return Elements.Mesure.Renvoi;
            var m = base.Mesure(Min(largeur, LargeurMax), Min(hauteur, HauteurMax));
            if (m.Genre == Genre.Renvoi)
                return m;
            return m.Taille(Borne(m.Largeur, LargeurMin, LargeurMax), Borne(m.Hauteur, HauteurMin, HauteurMax));
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
            => base.Dessine(x, y, Min(largeur, LargeurMax), Min(hauteur, HauteurMax));

        private static float Borne(float v, float? min, float? max)
        {
            if (min is { } a && v < a) v = a;
            if (max is { } b && v > b) v = b;
            return v;
        }
    }

    /// <summary>Filets autour de la place, à cheval sur ses bords ; ils ne prennent pas de place.</summary>
    internal sealed class Bordure : Conteneur
    {
        public float Gauche, Haut, Droite, Bas;
        public string Couleur = "#000000";

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            base.Dessine(x, y, largeur, hauteur);
            if (Gfx is not { } g || Toile.Pinceau(Couleur) is not { } p)
                return;
            if (Haut > 0) g.DrawRectangle(p, x - Gauche / 2, y - Haut / 2, largeur + Gauche / 2 + Droite / 2, Haut);
            if (Bas > 0) g.DrawRectangle(p, x - Gauche / 2, y + hauteur - Bas / 2, largeur + Gauche / 2 + Droite / 2, Bas);
            if (Gauche > 0) g.DrawRectangle(p, x - Gauche / 2, y - Haut / 2, Gauche, hauteur + Haut / 2 + Bas / 2);
            if (Droite > 0) g.DrawRectangle(p, x + largeur - Droite / 2, y - Haut / 2, Droite, hauteur + Haut / 2 + Bas / 2);
        }
    }

    internal sealed class Fond : Conteneur
    {
        public string Couleur = "#FFFFFF";

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            if (Gfx is { } g && Toile.Pinceau(Couleur) is { } p)
                g.DrawRectangle(p, x, y, largeur, hauteur);
            base.Dessine(x, y, largeur, hauteur);
        }
    }

    /// <summary>L'enfant garde sa taille mesurée et se place dans la place reçue.</summary>
    internal sealed class Alignement : Conteneur
    {
        public int Horizontal; // 0 non précisé, 1 gauche, 2 centre, 3 droite
        public int Vertical;   // 0 non précisé, 1 haut, 2 milieu, 3 bas

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            var m = base.Mesure(largeur, hauteur);
            if (m.Genre == Genre.Renvoi)
                return;
            var l = Math.Min(m.Largeur, largeur);
            var h = Math.Min(m.Hauteur, hauteur);
            var dx = Horizontal == 2 ? (largeur - l) / 2 : Horizontal == 3 ? largeur - l : 0;
            var dy = Vertical == 2 ? (hauteur - h) / 2 : Vertical == 3 ? hauteur - h : 0;
            base.Dessine(x + dx, y + dy, l, h);
        }
    }

    internal sealed class Translation : Conteneur
    {
        public float X, Y;

        public override void Dessine(float x, float y, float largeur, float hauteur)
            => base.Dessine(x + X, y + Y, largeur, hauteur);
    }

    /// <summary>L'enfant prend la taille qu'il veut, sans place réservée dans son parent.</summary>
    internal sealed class SansContrainte : Conteneur
    {
        public override Mesure Mesure(float largeur, float hauteur)
        {
            var m = base.Mesure(float.PositiveInfinity, float.PositiveInfinity);
            return m.Genre == Genre.Renvoi ? m : m.Taille(0, 0);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            var m = base.Mesure(float.PositiveInfinity, float.PositiveInfinity);
            if (m.Genre != Genre.Renvoi)
                base.Dessine(x, y, m.Largeur, m.Hauteur);
        }
    }

    /// <summary>Occupe toute la place offerte.</summary>
    internal sealed class Etendre : Conteneur
    {
        public override Mesure Mesure(float largeur, float hauteur)
        {
            var m = base.Mesure(largeur, hauteur);
            if (m.Genre == Genre.Renvoi)
                return m;
            return m.Taille(float.IsInfinity(largeur) ? m.Largeur : largeur, float.IsInfinity(hauteur) ? m.Hauteur : hauteur);
        }
    }

    /// <summary>Couches superposées : la couche principale fait la taille et le passage des pages,
    /// les autres sont redessinées sur chaque page dans la même place.</summary>
    internal sealed class Couches : Element
    {
        public readonly List<(Conteneur Couche, bool Principale)> Liste = [];

        private Conteneur? Principale => Liste.FirstOrDefault(c => c.Principale).Couche;

        public override Mesure Mesure(float largeur, float hauteur)
            => Principale?.Mesure(largeur, hauteur) ?? Elements.Mesure.Entier(0, 0);

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            foreach (var (couche, principale) in Liste)
            {
                if (!principale)
                    couche.Raz();
                couche.Dessine(x, y, largeur, hauteur);
            }
        }

        public override void Raz()
        {
            foreach (var (couche, _) in Liste)
                couche.Raz();
        }
    }

    /// <summary>Éléments les uns sous les autres ; ce qui ne tient plus passe à la page suivante.</summary>
    internal sealed class Colonne : Element
    {
        public readonly List<Conteneur> Items = [];
        private int _courant;

        public override Mesure Mesure(float largeur, float hauteur) => Parcours(largeur, hauteur, null);

        public override void Dessine(float x, float y, float largeur, float hauteur)
            => Parcours(largeur, hauteur, (x, y));

        private Mesure Parcours(float largeur, float hauteur, (float X, float Y)? dessin)
        {
            float haut = 0, large = 0;
            for (var i = _courant; i < Items.Count; i++)
            {
                var m = Items[i].Mesure(largeur, hauteur - haut);
                if (m.Genre == Genre.Renvoi)
                    return i == _courant ? Elements.Mesure.Renvoi : Elements.Mesure.Partiel(large, haut);
                if (dessin is { } d)
                {
                    Items[i].Dessine(d.X, d.Y + haut, largeur, m.Hauteur);
                    if (m.Genre == Genre.Entier)
                        _courant = i + 1;
                }
                haut += m.Hauteur;
                large = Math.Max(large, m.Largeur);
                if (m.Genre == Genre.Partiel)
                    return Elements.Mesure.Partiel(large, haut);
            }
            return Elements.Mesure.Entier(large, haut);
        }

        public override void Raz()
        {
            _courant = 0;
            foreach (var i in Items)
                i.Raz();
        }
    }

    /// <summary>Éléments côte à côte : largeurs fixes, puis le reste partagé selon les poids.</summary>
    internal sealed class Rangee : Element
    {
        /// <summary>
        /// Widths come only from fixed sizes and weights shared out of what remains. QuestPDF's Row
        /// also sets spacing between items, and this row has no spacing.
        /// </summary>
        public readonly List<(Conteneur Item, float? Fixe, float Poids)> Items = [];
        private bool[] _fini = [];

        private float[] Largeurs(float largeur)
        {
            var fixes = Items.Sum(i => i.Fixe ?? 0);
            var poids = Items.Where(i => i.Fixe is null).Sum(i => i.Poids);
            var reste = float.IsInfinity(largeur) ? 0 : Math.Max(0, largeur - fixes);
            return Items.Select(i => i.Fixe ?? (poids > 0 ? reste * i.Poids / poids : 0)).ToArray();
        }

        public override Mesure Mesure(float largeur, float hauteur)
        {
            if (_fini.Length != Items.Count)
                _fini = new bool[Items.Count];
            if (Items.Sum(i => i.Fixe ?? 0) > largeur + Eps)
                return Elements.Mesure.Renvoi;
            var l = Largeurs(largeur);
            float haut = 0;
            var partiel = false;
            for (var i = 0; i < Items.Count; i++)
            {
                if (_fini[i])
                    continue;
                var m = Items[i].Item.Mesure(l[i], hauteur);
                if (m.Genre == Genre.Renvoi)
                    return m;
                haut = Math.Max(haut, m.Hauteur);
                partiel |= m.Genre == Genre.Partiel;
            }
            var large = l.Sum();
            return partiel ? Elements.Mesure.Partiel(large, haut) : Elements.Mesure.Entier(large, haut);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            if (Mesure(largeur, hauteur).Genre == Genre.Renvoi)
                return;
            var l = Largeurs(largeur);
            var gauche = x;
            for (var i = 0; i < Items.Count; i++)
            {
                if (!_fini[i])
                {
                    var m = Items[i].Item.Mesure(l[i], hauteur);
                    Items[i].Item.Dessine(gauche, y, l[i], hauteur);
                    _fini[i] = m.Genre == Genre.Entier;
                }
                gauche += l[i];
            }
        }

        public override void Raz()
        {
            _fini = new bool[Items.Count];
            foreach (var i in Items)
                i.Item.Raz();
        }
    }

    /// <summary>Tableau : colonnes fixes ou relatives, cellules posées ligne après ligne, en-tête
    /// répété en haut de chaque page. Une ligne qui ne tient plus passe entière à la page suivante ;
    /// seule une ligne plus haute qu'une page entière se coupe.</summary>
    internal sealed class Tableau : Element
    {
        public readonly List<(float? Fixe, float Poids)> Colonnes = [];
        public readonly List<Conteneur> Entete = [];
        public readonly List<Conteneur> Cellules = [];
        private int _ligne;
        private bool[]? _finies; // cellules déjà finies de la ligne coupée

        private int N => Math.Max(1, Colonnes.Count);

        private float[] Largeurs(float largeur)
        {
            var fixes = Colonnes.Sum(c => c.Fixe ?? 0);
            var poids = Colonnes.Where(c => c.Fixe is null).Sum(c => c.Poids);
            var reste = float.IsInfinity(largeur) ? 0 : Math.Max(0, largeur - fixes);
            return Colonnes.Select(c => c.Fixe ?? (poids > 0 ? reste * c.Poids / poids : 0)).ToArray();
        }

        /// <summary>
        /// Cells go into rows strictly in list order, N to a row, with no column or row spans.
        /// QuestPDF's table cells can span several columns or rows and can be placed at an explicit
        /// row and column.
        /// </summary>
        private static IEnumerable<List<Conteneur>> Lignes(List<Conteneur> cellules, int n)
        {
            for (var i = 0; i < cellules.Count; i += n)
                yield return cellules.Skip(i).Take(n).ToList();
        }

        /// <summary>Hauteur naturelle d'une ligne (cellules mesurées sans limite de hauteur).</summary>
        private static float HauteurLigne(List<Conteneur> ligne, float[] l)
        {
            float h = 0;
            for (var c = 0; c < ligne.Count; c++)
                h = Math.Max(h, ligne[c].Mesure(l[c], float.PositiveInfinity).Hauteur);
            return h;
        }

        public override Mesure Mesure(float largeur, float hauteur) => Parcours(largeur, hauteur, null);

        public override void Dessine(float x, float y, float largeur, float hauteur) => Parcours(largeur, hauteur, (x, y));

        private Mesure Parcours(float largeur, float hauteur, (float X, float Y)? dessin)
        {
            if (Colonnes.Sum(c => c.Fixe ?? 0) > largeur + Eps)
                return Elements.Mesure.Renvoi;
            var l = Largeurs(largeur);
            var lignes = Lignes(Cellules, N).ToList();
            if (_ligne >= lignes.Count && lignes.Count > 0)
                return Elements.Mesure.Entier(0, 0);

            // En-tête, redessiné sur chaque page.
            float haut = 0;
            foreach (var entete in Lignes(Entete, N))
            {
                entete.ForEach(c => c.Raz());
                var h = HauteurLigne(entete, l);
                if (dessin is { } d)
                    Pose(entete, l, d.X, d.Y + haut, h);
                haut += h;
            }
            if (haut > hauteur + Eps)
                return Elements.Mesure.Renvoi;

            for (var i = _ligne; i < lignes.Count; i++)
            {
                var h = _finies is null ? HauteurLigne(lignes[i], l) : float.PositiveInfinity;
                if (haut + h <= hauteur + Eps)
                {
                    if (dessin is { } d)
                    {
                        Pose(lignes[i], l, d.X, d.Y + haut, h);
                        _ligne = i + 1;
                    }
                    haut += h;
                    continue;
                }
                if (i > _ligne)
                    return Elements.Mesure.Partiel(largeur, haut);

                // La première ligne de la page ne tient pas : elle se coupe, chaque cellule pour soi.
                var reste = hauteur - haut;
                float hl = 0;
                var partiel = false;
                var finies = _finies ?? new bool[lignes[i].Count];
                for (var c = 0; c < lignes[i].Count; c++)
                {
                    if (finies[c])
                        continue;
                    var m = lignes[i][c].Mesure(l[c], reste);
                    if (m.Genre == Genre.Renvoi)
                        return Elements.Mesure.Renvoi;
                    hl = Math.Max(hl, m.Hauteur);
                    partiel |= m.Genre == Genre.Partiel;
                }
                if (dessin is { } d2)
                {
                    var gauche = d2.X;
                    for (var c = 0; c < lignes[i].Count; c++)
                    {
                        if (!finies[c])
                        {
                            var m = lignes[i][c].Mesure(l[c], reste);
                            lignes[i][c].Dessine(gauche, d2.Y + haut, l[c], reste);
                            finies[c] = m.Genre == Genre.Entier;
                        }
                        gauche += l[c];
                    }
                    _finies = partiel ? finies : null;
                    if (!partiel)
                        _ligne = i + 1;
                }
                haut += hl;
                return partiel || i + 1 < lignes.Count ? Elements.Mesure.Partiel(largeur, haut) : Elements.Mesure.Entier(largeur, haut);
            }
            return Elements.Mesure.Entier(largeur, haut);
        }

        private static void Pose(List<Conteneur> ligne, float[] l, float x, float y, float h)
        {
            for (var c = 0; c < ligne.Count; c++)
            {
                ligne[c].Dessine(x, y, l[c], h);
                x += l[c];
            }
        }

        public override void Raz()
        {
            _ligne = 0;
            _finies = null;
            Entete.ForEach(c => c.Raz());
            Cellules.ForEach(c => c.Raz());
        }
    }

    /// <summary>Un contenu suivi d'un bloc « après » répété sous lui sur chaque page.</summary>
    internal sealed class Decoration : Element
    {
        /// <summary>
        /// Only a content block and an after block exist here. QuestPDF's Decoration also has a
        /// Before block, repeated above the content on each page.
        /// </summary>
        public readonly Conteneur Contenu = new();
        public readonly Conteneur Apres = new();

        public override Mesure Mesure(float largeur, float hauteur)
        {
            Apres.Raz();
            var a = Apres.Mesure(largeur, hauteur);
            if (a.Genre == Genre.Renvoi)
                return a;
            var c = Contenu.Mesure(largeur, hauteur - a.Hauteur);
            if (c.Genre == Genre.Renvoi)
                return c;
            return c.Taille(Math.Max(a.Largeur, c.Largeur), a.Hauteur + c.Hauteur);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            Apres.Raz();
            var a = Apres.Mesure(largeur, hauteur);
            var c = Contenu.Mesure(largeur, hauteur - a.Hauteur);
            if (a.Genre == Genre.Renvoi || c.Genre == Genre.Renvoi)
                return;
            Contenu.Dessine(x, y, largeur, c.Hauteur);
            Apres.Dessine(x, y + c.Hauteur, largeur, a.Hauteur);
        }

        public override void Raz()
        {
            Contenu.Raz();
            Apres.Raz();
        }
    }

    /// <summary>Une image (octets PNG, JPEG ou BMP) réduite pour tenir dans la place, proportions gardées.</summary>
    internal sealed class ImageElement : Element
    {
        private readonly byte[] _octets;
        private XImage? _image;

        public ImageElement(byte[] octets) => _octets = octets;

        private XImage Image => _image ??= Lit(_octets);

        /// <summary>PDFsharp ne lit pas tous les PNG (16 bits par couleur...) : l'image passe alors par System.Drawing, en PNG 8 bits.</summary>
        private static XImage Lit(byte[] octets)
        {
            try { return XImage.FromStream(new MemoryStream(octets)); }
            catch (InvalidOperationException)
            {
                using var image = System.Drawing.Image.FromStream(new MemoryStream(octets));
                var png = new MemoryStream();
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                png.Position = 0;
                return XImage.FromStream(png);
            }
        }

        private (float L, float H) Taille(float largeur, float hauteur) => Proportions((float)Image.PointWidth, (float)Image.PointHeight, largeur, hauteur);

        /// <summary>Taille d'un dessin l × h dans la place : entier, proportions gardées (taille propre si la place est sans limite).</summary>
        internal static (float L, float H) Proportions(float l, float h, float largeur, float hauteur)
        {
            var e = Math.Min(float.IsInfinity(largeur) ? float.MaxValue : largeur / l,
                             float.IsInfinity(hauteur) ? float.MaxValue : hauteur / h);
            if (e == float.MaxValue) e = 1;
            return (l * e, h * e);
        }

        public override Mesure Mesure(float largeur, float hauteur)
        {
            var (l, h) = Taille(largeur, hauteur);
            return Elements.Mesure.Entier(l, h);
        }

        public override void Dessine(float x, float y, float largeur, float hauteur)
        {
            var (l, h) = Taille(largeur, hauteur);
            Gfx?.DrawImage(Image, x, y, l, h);
        }
    }
}
