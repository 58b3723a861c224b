// Stand-in : QuestPDF (non servi ici), espaces QuestPDF et QuestPDF.Infrastructure :
// réglages, interfaces du document et types de paramètres. Seuls les membres appelés par le programme sont là.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    /// <summary>Réglages globaux (stand-in de QuestPDF.Settings).</summary>
    public static class Settings
    {
        /// <summary>Licence déclarée par le programme ; le stand-in la garde sans rien en faire.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>Un état : il décrit ses pages dans le conteneur de document.
    /// Sur net48 une interface ne porte pas de méthode par défaut : GetMetadata() et GetSettings(),
    /// quand l'état les a, sont trouvées par leur nom au moment de générer.</summary>
    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    /// <summary>Reçoit les pages d'un document.</summary>
    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Une place à remplir dans la mise en page (une seule chose par place).</summary>
    public interface IContainer
    {
    }

    public enum LicenseType
    {
        Professional
    }

    /// <summary>Unités de longueur ; le point (1/72 de pouce) est l'unité de mise en page.</summary>
    public enum Unit
    {
        Point,
        Millimetre
    }

    public enum PDFA_Conformance
    {
        None,
        PDFA_3B
    }

    /// <summary>Informations du fichier PDF (titre, auteur...).</summary>
    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Creator { get; set; }
        public string? Language { get; set; }
    }

    public sealed class DocumentSettings
    {
        public PDFA_Conformance PDFA_Conformance { get; set; } = PDFA_Conformance.None;

        public static DocumentSettings Default => new();
    }

    public enum ImageFormat
    {
        Png
    }

    /// <summary>Réglages du rendu des pages en images.</summary>
    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 288;
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    }

    /// <summary>Style de texte : chaque valeur non renseignée est prise du style au-dessous
    /// (texte, puis page, puis Arial 12 noir).</summary>
    public sealed class TextStyle
    {
        internal string? Famille { get; init; }
        internal float? Taille { get; init; }
        internal string? Couleur { get; init; }
        internal bool? Gras { get; init; }
        internal float? Interligne { get; init; }

        internal static readonly TextStyle Vide = new();

        internal static readonly TextStyle Base = new()
        {
            Famille = "Arial",
            Taille = 12,
            Couleur = "#000000",
            Gras = false
        };

        internal TextStyle Avec(string? famille = null, float? taille = null, string? couleur = null,
            bool? gras = null, float? interligne = null) => new()
        {
            Famille = famille ?? Famille,
            Taille = taille ?? Taille,
            Couleur = couleur ?? Couleur,
            Gras = gras ?? Gras,
            Interligne = interligne ?? Interligne
        };

        /// <summary>Ce style posé sur <paramref name="dessous"/> : ses valeurs l'emportent.</summary>
        internal TextStyle Sur(TextStyle dessous) => new()
        {
            Famille = Famille ?? dessous.Famille,
            Taille = Taille ?? dessous.Taille,
            Couleur = Couleur ?? dessous.Couleur,
            Gras = Gras ?? dessous.Gras,
            Interligne = Interligne ?? dessous.Interligne
        };
    }
}
