// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Fluent : les méthodes qui remplissent une place
// (IContainer) et les styles de texte. Seuls les membres appelés par le programme sont là.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public static class ElementExtensions
    {
        internal static float Points(float valeur, Unit unite) => unite == Unit.Millimetre ? valeur * 72f / 25.4f : valeur;

        /// <summary>Pose l'élément dans la place et le rend.</summary>
        private static T Pose<T>(IContainer place, T element) where T : Element
        {
            ((Conteneur)place).Enfant = element;
            // The assignment above replaces any element the container already holds, with no
            // error, in this stub; QuestPDF throws a DocumentComposeException when a second
            // element is placed in a single-child container.
            return element;
        }

        /// <summary>Un élément du même genre posé juste avant et encore vide est complété plutôt que doublé
        /// (BorderTop().BorderLeft(), AlignRight().AlignBottom(), TranslateX().TranslateY()...).</summary>
        private static T Reprend<T>(IContainer place) where T : Conteneur, new()
            => place is T e && e.Enfant is null ? e : Pose(place, new T());

        public static void Element(this IContainer element, Action<IContainer> handler) => handler(element);

        public static IContainer Element(this IContainer element, Func<IContainer, IContainer> handler) => handler(element);

        // ------------------------------------------------------------ tailles

        public static IContainer Width(this IContainer element, float value, Unit unit = Unit.Point)
        {
            var c = Pose(element, new Contrainte());
            c.LargeurMin = c.LargeurMax = Points(value, unit);
            return c;
        }

        public static IContainer Height(this IContainer element, float value, Unit unit = Unit.Point)
        {
            var c = Pose(element, new Contrainte());
            c.HauteurMin = c.HauteurMax = Points(value, unit);
            return c;
        }

        public static IContainer MinHeight(this IContainer element, float value, Unit unit = Unit.Point)
        {
            var c = Pose(element, new Contrainte());
            c.HauteurMin = Points(value, unit);
            return c;
        }

        public static IContainer Extend(this IContainer element) => Pose(element, new Etendre());

        public static IContainer Unconstrained(this IContainer element) => Pose(element, new SansContrainte());

        // ------------------------------------------------------------ marges

        private static IContainer Marge(IContainer element, float gauche, float haut, float droite, float bas)
            => Pose(element, new Marge { Gauche = gauche, Haut = haut, Droite = droite, Bas = bas });

        public static IContainer Padding(this IContainer element, float value) => Marge(element, value, value, value, value);

        public static IContainer PaddingVertical(this IContainer element, float value) => Marge(element, 0, value, 0, value);

        public static IContainer PaddingHorizontal(this IContainer element, float value) => Marge(element, value, 0, value, 0);

        public static IContainer PaddingTop(this IContainer element, float value, Unit unit = Unit.Point)
            => Marge(element, 0, Points(value, unit), 0, 0);

        public static IContainer PaddingBottom(this IContainer element, float value, Unit unit = Unit.Point)
            => Marge(element, 0, 0, 0, Points(value, unit));

        public static IContainer PaddingLeft(this IContainer element, float value, Unit unit = Unit.Point)
            => Marge(element, Points(value, unit), 0, 0, 0);

        public static IContainer PaddingRight(this IContainer element, float value, Unit unit = Unit.Point)
            => Marge(element, 0, 0, Points(value, unit), 0);

        // ------------------------------------------------------------ filets et fond

        private static IContainer Bordure(IContainer element, float? gauche, float? haut, float? droite, float? bas)
        {
            var b = Reprend<Bordure>(element);
            b.Gauche = gauche ?? b.Gauche;
            b.Haut = haut ?? b.Haut;
            b.Droite = droite ?? b.Droite;
            b.Bas = bas ?? b.Bas;
            return b;
        }

        public static IContainer Border(this IContainer element, float value) => Bordure(element, value, value, value, value);

        public static IContainer BorderTop(this IContainer element, float value) => Bordure(element, null, value, null, null);

        public static IContainer BorderBottom(this IContainer element, float value) => Bordure(element, null, null, null, value);

        public static IContainer BorderLeft(this IContainer element, float value) => Bordure(element, value, null, null, null);

        public static IContainer BorderRight(this IContainer element, float value) => Bordure(element, null, null, value, null);

        public static IContainer BorderColor(this IContainer element, string color)
        {
            var b = Reprend<Bordure>(element);
            b.Couleur = color;
            return b;
        }

        public static IContainer Background(this IContainer element, string color) => Pose(element, new Fond { Couleur = color });

        // ------------------------------------------------------------ placement

        private static IContainer Aligne(IContainer element, int horizontal, int vertical)
        {
            var a = Reprend<Alignement>(element);
            if (horizontal != 0) a.Horizontal = horizontal;
            if (vertical != 0) a.Vertical = vertical;
            return a;
        }

        public static IContainer AlignLeft(this IContainer element) => Aligne(element, 1, 0);

        public static IContainer AlignCenter(this IContainer element) => Aligne(element, 2, 0);

        public static IContainer AlignRight(this IContainer element) => Aligne(element, 3, 0);

        public static IContainer AlignTop(this IContainer element) => Aligne(element, 0, 1);

        public static IContainer AlignMiddle(this IContainer element) => Aligne(element, 0, 2);

        public static IContainer AlignBottom(this IContainer element) => Aligne(element, 0, 3);

        public static IContainer TranslateX(this IContainer element, float value, Unit unit = Unit.Point)
        {
            var t = Reprend<Translation>(element);
            t.X += Points(value, unit);
            return t;
        }

        public static IContainer TranslateY(this IContainer element, float value, Unit unit = Unit.Point)
        {
            var t = Reprend<Translation>(element);
            t.Y += Points(value, unit);
            return t;
        }

        // ------------------------------------------------------------ mises en page

        public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Pose(element, d.Colonne);
        }

        public static void Row(this IContainer element, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Pose(element, d.Rangee);
        }

        public static void Table(this IContainer element, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Pose(element, d.Tableau);
        }

        public static void Layers(this IContainer element, Action<LayersDescriptor> handler)
        {
            var d = new LayersDescriptor();
            handler(d);
            Pose(element, d.Couches);
        }

        public static void Decoration(this IContainer element, Action<DecorationDescriptor> handler)
        {
            var d = new DecorationDescriptor();
            handler(d);
            Pose(element, d.Decoration);
        }

        // ------------------------------------------------------------ contenus

        public static TextSpanDescriptor Text(this IContainer element, string? text)
        {
            var d = new TextDescriptor();
            Pose(element, d.Texte);
            return d.Span(text);
        }

        public static void Text(this IContainer element, Action<TextDescriptor> content)
        {
            var d = new TextDescriptor();
            content(d);
            Pose(element, d.Texte);
        }

        public static void Svg(this IContainer element, string svg) => Pose(element, new SvgElement(svg));

        public static ImageDescriptor Image(this IContainer element, byte[] imageData)
        {
            Pose(element, new ImageElement(imageData));
            return new ImageDescriptor();
        }
    }

    /// <summary>Styles de texte (DefaultTextStyle des pages et des textes).</summary>
    public static class TextStyleExtensions
    {
        public static TextStyle FontFamily(this TextStyle style, string value) => style.Avec(famille: value);

        public static TextStyle FontSize(this TextStyle style, float value) => style.Avec(taille: value);

        public static TextStyle FontColor(this TextStyle style, string value) => style.Avec(couleur: value);
    }
}
