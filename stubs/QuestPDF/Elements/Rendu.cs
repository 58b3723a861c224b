// Stand-in : QuestPDF (non servi ici), la génération : les pages du document sont mises en page
// deux fois, la première pour compter les pages (« Page n / total »), la seconde pour écrire le PDF par PDFsharp.
using System.Reflection;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>Reçoit les pages décrites par IDocument.Compose.</summary>
    internal sealed class ConteneurDocument : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    internal static class Rendu
    {
        public static byte[] Pdf(IDocument document)
        {
            Polices.Prepare();
            var total = Pages(document, null, 0);

            var pdf = new PdfDocument();
            // Only Title, Author, Subject, Creator and Language reach the PDF here. QuestPDF also
            // writes the keywords, producer, and creation and modification dates held in
            // DocumentMetadata.
            if (Appel<DocumentMetadata>(document, "GetMetadata") is { } m)
            {
                if (m.Title is not null) pdf.Info.Title = m.Title;
                if (m.Author is not null) pdf.Info.Author = m.Author;
                if (m.Subject is not null) pdf.Info.Subject = m.Subject;
                if (m.Creator is not null) pdf.Info.Creator = m.Creator;
                if (m.Language is not null) pdf.Language = m.Language;
            }
            // Only PDFA_3B is acted on, and any other conformance value yields an ordinary PDF.
            // QuestPDF produces whatever conformance level is requested.
            var pdfA = Appel<DocumentSettings>(document, "GetSettings")?.PDFA_Conformance == PDFA_Conformance.PDFA_3B;
            if (pdfA)
                IntentionSortie(pdf);

            Pages(document, pdf, total);
            using var flux = new MemoryStream();
            pdf.Save(flux, false);
            // PDF/A-3B : l'identification pdfaid (partie 3, niveau B) dans le paquet XMP.
            return pdfA
                ? DocumentOperation.AjouteXmp(flux.ToArray(), "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">"
                                                              + "<pdfaid:part>3</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance></rdf:Description>\n")
                : flux.ToArray();
        }

        /// <summary>PDF/A-3B : le profil sRGB de PDFsharp en OutputIntent.</summary>
        private static void IntentionSortie(PdfDocument pdf)
        {
            using var icc = typeof(PdfDocument).Assembly.GetManifestResourceStream("PdfSharp.Resources.sRGB2014.icc")!;
            using var copie = new MemoryStream();
            icc.CopyTo(copie);
            var profil = new PdfDictionary(pdf);
            profil.Elements.SetInteger("/N", 3);
            profil.CreateStream(copie.ToArray());
            pdf.Internals.AddObject(profil);

            var intention = new PdfDictionary(pdf);
            intention.Elements.SetName("/Type", "/OutputIntent");
            intention.Elements.SetName("/S", "/GTS_PDFA1");
            intention.Elements.SetString("/OutputConditionIdentifier", "sRGB IEC61966-2.1");
            intention.Elements.SetString("/Info", "sRGB IEC61966-2.1");
            intention.Elements.SetReference("/DestOutputProfile", profil);
            pdf.Internals.Catalog.Elements["/OutputIntents"] = new PdfArray(pdf, intention);
        }

        /// <summary>GetMetadata() et GetSettings() de l'état, quand il les a (IDocument n'a que Compose sur net48).</summary>
        private static T? Appel<T>(IDocument document, string nom) where T : class
            => document.GetType().GetMethod(nom, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                ?.Invoke(document, null) as T;

        /// <summary>Met en page tout le document ; dessine dans <paramref name="pdf"/> s'il est donné.
        /// Rend le nombre de pages.</summary>
        private static int Pages(IDocument document, PdfDocument? pdf, int total)
        {
            var conteneur = new ConteneurDocument();
            document.Compose(conteneur);
            var ctx = Contexte.Courant;
            var numero = 0;
            try
            {
                foreach (var page in conteneur.Pages)
                {
                    Genre genre;
                    do
                    {
                        numero++;
                        ctx.NumeroPage = numero;
                        ctx.TotalPages = total;
                        ctx.StylePage = page.Style;
                        ctx.Gfx = null;

                        float largeur = page.Format.Width, hauteur = page.Format.Height;
                        if (pdf is not null)
                        {
                            var feuille = pdf.AddPage();
                            feuille.Width = XUnit.FromPoint(largeur);
                            feuille.Height = XUnit.FromPoint(hauteur);
                            ctx.Gfx = XGraphics.FromPdfPage(feuille);
                            if (Toile.Pinceau(page.Couleur) is { } fond)
                                ctx.Gfx.DrawRectangle(fond, 0, 0, largeur, hauteur);
                        }

                        // En-tête en haut, pied en bas, le contenu dans la place entre les deux.
                        var l = largeur - 2 * page.Marge;
                        var h = hauteur - 2 * page.Marge;
                        page.Entete.Raz();
                        page.Pied.Raz();
                        var me = page.Entete.Mesure(l, h);
                        var mp = page.Pied.Mesure(l, h - me.Hauteur);
                        var hc = h - me.Hauteur - mp.Hauteur;
                        var mc = page.Contenu.Mesure(l, hc);
                        // QuestPDF reports content that cannot fit with its
                        // DocumentLayoutException. This stub throws InvalidOperationException
                        // instead, so code that catches the QuestPDF type will not see it.
                        if (me.Genre == Genre.Renvoi || mp.Genre == Genre.Renvoi || mc.Genre == Genre.Renvoi)
                            throw new InvalidOperationException(
                                $"Mise en page impossible : le contenu de la page {numero} ne tient pas dans la place disponible.");
                        genre = mc.Genre;

                        page.Entete.Dessine(page.Marge, page.Marge, l, me.Hauteur);
                        page.Contenu.Dessine(page.Marge, page.Marge + me.Hauteur, l, hc);
                        page.Pied.Dessine(page.Marge, page.Marge + h - mp.Hauteur, l, mp.Hauteur);
                        ctx.Gfx?.Dispose();
                        ctx.Gfx = null;
                    }
                    while (genre == Genre.Partiel);
                }
            }
            finally
            {
                ctx.Gfx = null;
            }
            return numero;
        }
    }
}
