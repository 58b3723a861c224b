// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Fluent : Document.Create et la génération
// (PDF en octets ou en fichier, pages en images PNG). Seuls les membres appelés par le programme sont là.
using System.Diagnostics;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Un document décrit sur place par une action.</summary>
    public sealed class Document : IDocument
    {
        private readonly Action<IDocumentContainer> _contenu;
        private DocumentMetadata _metadonnees = new();
        private DocumentSettings _reglages = DocumentSettings.Default;

        private Document(Action<IDocumentContainer> contenu) => _contenu = contenu;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public Document WithMetadata(DocumentMetadata metadata)
        {
            _metadonnees = metadata;
            return this;
        }

        public Document WithSettings(DocumentSettings settings)
        {
            _reglages = settings;
            return this;
        }

        public DocumentMetadata GetMetadata() => _metadonnees;

        public DocumentSettings GetSettings() => _reglages;

        public void Compose(IDocumentContainer container) => _contenu(container);
    }

    public static class GenerateExtensions
    {
        public static byte[] GeneratePdf(this IDocument document) => Rendu.Pdf(document);

        public static void GeneratePdf(this IDocument document, string filePath)
            => File.WriteAllBytes(filePath, Rendu.Pdf(document));

        /// <summary>Une image par page : le PDF est rendu par pdftoppm (poppler-utils) à la résolution demandée.</summary>
        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        {
            var dossier = Path.Combine(Path.GetTempPath(), "questpdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                var pdf = Path.Combine(dossier, "etat.pdf");
                File.WriteAllBytes(pdf, Rendu.Pdf(document));

                using (var p = Process.Start(new ProcessStartInfo("pdftoppm",
                           $"-r {settings.RasterDpi} -png \"{pdf}\" \"{Path.Combine(dossier, "page")}\"")
                       {
                           UseShellExecute = false,
                           RedirectStandardError = true,
                           CreateNoWindow = true
                       })!)
                {
                    var erreur = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("pdftoppm a échoué : " + erreur);
                }

                // page-1.png, page-2.png... (zéros en tête selon le nombre de pages)
                return Directory.GetFiles(dossier, "page-*.png")
                    .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Substring(5)))
                    .Select(File.ReadAllBytes)
                    .ToList();
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }
    }
}
