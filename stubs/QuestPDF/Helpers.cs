// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Helpers : formats de page et couleurs.
// Seuls les membres appelés par le programme sont là.
namespace QuestPDF.Helpers
{
    /// <summary>Un format de page, en points.</summary>
    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        internal PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>Formats ISO 216, en points (1 mm = 72 / 25,4 pt).</summary>
    public static class PageSizes
    {
        private const float Mm = 72f / 25.4f;

        public static PageSize A4 => new(210 * Mm, 297 * Mm);
        public static PageSize A3 => new(297 * Mm, 420 * Mm);
    }

    public static class PageSizeExtensions
    {
        /// <summary>Le format couché : le grand côté en largeur.</summary>
        public static PageSize Landscape(this PageSize taille)
            => new(Math.Max(taille.Width, taille.Height), Math.Min(taille.Width, taille.Height));
    }

    /// <summary>Couleurs nommées, en #RRGGBB.</summary>
    public static class Colors
    {
        public const string Black = "#000000";
        public const string White = "#FFFFFF";
    }
}
