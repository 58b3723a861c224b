// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Fluent : les descripteurs de page, colonne,
// rangée, tableau, couches, décoration, texte et image. Seuls les membres appelés par le programme sont là.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Une page (répétée tant que son contenu n'est pas fini) : format, marges, style, en-tête, contenu, pied.</summary>
    public sealed class PageDescriptor
    {
        internal PageSize Format = PageSizes.A4;
        internal float Marge;
        internal string? Couleur;
        internal TextStyle Style = TextStyle.Vide;
        internal readonly Conteneur Entete = new(), Contenu = new(), Pied = new();

        internal PageDescriptor()
        {
        }

        public void Size(PageSize pageSize) => Format = pageSize;

        public void Margin(float value, Unit unit = Unit.Point) => Marge = ElementExtensions.Points(value, unit);

        public void PageColor(string color) => Couleur = color;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Vide);

        public IContainer Header() => Entete;

        public IContainer Content() => Contenu;

        public IContainer Footer() => Pied;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Colonne Colonne = new();

        internal ColumnDescriptor()
        {
        }

        public IContainer Item()
        {
            var item = new Conteneur();
            Colonne.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly Rangee Rangee = new();

        internal RowDescriptor()
        {
        }

        public IContainer RelativeItem(float size = 1)
        {
            var item = new Conteneur();
            Rangee.Items.Add((item, null, size));
            return item;
        }

        public IContainer ConstantItem(float size, Unit unit = Unit.Point)
        {
            var item = new Conteneur();
            Rangee.Items.Add((item, ElementExtensions.Points(size, unit), 0));
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly Tableau Tableau = new();

        internal TableDescriptor()
        {
        }

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
            => handler(new TableColumnsDefinitionDescriptor(Tableau));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Tableau.Entete));

        /// <summary>La cellule suivante, posée à droite de la précédente ou au début de la ligne suivante.</summary>
        public IContainer Cell()
        {
            var cellule = new Conteneur();
            Tableau.Cellules.Add(cellule);
            return cellule;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly Tableau _tableau;

        internal TableColumnsDefinitionDescriptor(Tableau tableau) => _tableau = tableau;

        public void ConstantColumn(float width) => _tableau.Colonnes.Add((width, 0));

        public void RelativeColumn(float width) => _tableau.Colonnes.Add((null, width));
    }

    /// <summary>Les cellules de l'en-tête d'un tableau.</summary>
    public sealed class TableCellDescriptor
    {
        private readonly List<Conteneur> _cellules;

        internal TableCellDescriptor(List<Conteneur> cellules) => _cellules = cellules;

        public IContainer Cell()
        {
            var cellule = new Conteneur();
            _cellules.Add(cellule);
            return cellule;
        }
    }

    public sealed class LayersDescriptor
    {
        internal readonly Couches Couches = new();

        internal LayersDescriptor()
        {
        }

        public IContainer Layer()
        {
            var couche = new Conteneur();
            Couches.Liste.Add((couche, false));
            return couche;
        }

        public IContainer PrimaryLayer()
        {
            var couche = new Conteneur();
            Couches.Liste.Add((couche, true));
            return couche;
        }
    }

    public sealed class DecorationDescriptor
    {
        internal readonly Decoration Decoration = new();

        internal DecorationDescriptor()
        {
        }

        public IContainer Content() => Decoration.Contenu;

        public IContainer After() => Decoration.Apres;
    }

    /// <summary>Un texte fait de morceaux (Span, numéros de page).</summary>
    public sealed class TextDescriptor
    {
        internal readonly Texte Texte = new();

        internal TextDescriptor()
        {
        }

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Texte.Defaut = handler(TextStyle.Vide);

        public void ClampLines(int maxLines, string ellipsis)
        {
            Texte.LignesMax = maxLines;
            Texte.Suspension = ellipsis;
        }

        public TextSpanDescriptor Span(string? text) => Ajoute(text ?? "", Special.Aucun);

        public TextSpanDescriptor CurrentPageNumber() => Ajoute("", Special.PageCourante);

        public TextSpanDescriptor TotalPages() => Ajoute("", Special.TotalPages);

        private TextSpanDescriptor Ajoute(string texte, Special special)
        {
            var morceau = new Morceau { Texte = texte, Special = special };
            Texte.Morceaux.Add(morceau);
            return new TextSpanDescriptor(Texte, morceau);
        }
    }

    /// <summary>Le style d'un morceau de texte ; pour un texte d'un seul morceau (Text(string)),
    /// aussi la coupure et le nombre de lignes du texte.</summary>
    public sealed class TextSpanDescriptor
    {
        private readonly Texte _texte;
        private readonly Morceau _morceau;

        internal TextSpanDescriptor(Texte texte, Morceau morceau)
        {
            _texte = texte;
            _morceau = morceau;
        }

        private TextSpanDescriptor Style(TextStyle style)
        {
            _morceau.Style = style;
            return this;
        }

        public TextSpanDescriptor FontFamily(string family) => Style(_morceau.Style.Avec(famille: family));

        public TextSpanDescriptor FontSize(float value) => Style(_morceau.Style.Avec(taille: value));

        public TextSpanDescriptor FontColor(string color) => Style(_morceau.Style.Avec(couleur: color));

        public TextSpanDescriptor Bold() => Style(_morceau.Style.Avec(gras: true));

        /// <summary>Hauteur de ligne, en multiple de la taille de la police.</summary>
        public TextSpanDescriptor LineHeight(float? factor) => Style(_morceau.Style.Avec(interligne: factor));

        /// <summary>
        /// Unlike QuestPDF, where wrapping anywhere is part of one span's style, this sets it on
        /// the whole text, so on a text of several spans every span takes it.
        /// </summary>
        public TextSpanDescriptor WrapAnywhere()
        {
            _texte.CoupeNimporteOu = true;
            return this;
        }

        public TextSpanDescriptor ClampLines(int maxLines, string ellipsis)
        {
            _texte.LignesMax = maxLines;
            _texte.Suspension = ellipsis;
            return this;
        }
    }

    public sealed class ImageDescriptor
    {
        internal ImageDescriptor()
        {
        }

        /// <summary>L'image entière dans la place, proportions gardées (le seul placement du stand-in).</summary>
        public ImageDescriptor FitArea() => this;
    }
}
