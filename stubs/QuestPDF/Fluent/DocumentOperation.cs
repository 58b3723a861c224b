// Stand-in : QuestPDF (non servi ici), espace QuestPDF.Fluent : DocumentOperation (pièce jointe et
// métadonnées XMP ajoutées à un PDF existant, pour Factur-X), fait par PDFsharp. Seuls les membres appelés sont là.
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace QuestPDF.Fluent
{
    public sealed class DocumentOperation
    {
        /// <summary>Lien de la pièce jointe avec le document (/AFRelationship de PDF/A-3).</summary>
        public enum DocumentAttachmentRelationship
        {
            /// <summary>
            /// Only the Data relationship exists in this stub, while QuestPDF's enum also offers
            /// Source, Alternative, Supplement and Unspecified.
            /// </summary>
            Data
        }

        public sealed class DocumentAttachment
        {
            public string Key { get; set; } = "";
            public string FilePath { get; set; } = "";
            public string? AttachmentName { get; set; }
            public string? MimeType { get; set; }
            public string? Description { get; set; }
            public DocumentAttachmentRelationship Relationship { get; set; } = DocumentAttachmentRelationship.Data;
            public DateTime? CreationDate { get; set; }
            public DateTime? ModificationDate { get; set; }
        }

        private readonly PdfDocument _pdf;
        private readonly StringBuilder _xmp = new();

        private DocumentOperation(PdfDocument pdf)
        {
            _pdf = pdf;

            // PDFsharp réécrit à l'enregistrement les descriptions qu'il connaît (pdf, dc, xmp, xmpMM) ;
            // les autres (pdfaid...) sont gardées pour être remises.
            if (pdf.Internals.Catalog.Elements.GetDictionary("/Metadata")?.Stream is { } flux)
            {
                var texte = Encoding.UTF8.GetString(flux.UnfilteredValue);
                var debut = texte.IndexOf("<x:xmpmeta", StringComparison.Ordinal);
                var fin = texte.LastIndexOf("</x:xmpmeta>", StringComparison.Ordinal);
                if (debut >= 0 && fin > debut)
                {
                    XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
                    string[] connus = ["http://ns.adobe.com/pdf/1.3/", "http://purl.org/dc/elements/1.1/",
                                       "http://ns.adobe.com/xap/1.0/", "http://ns.adobe.com/xap/1.0/mm/"];
                    foreach (var description in XElement.Parse(texte.Substring(debut, fin + 12 - debut)).Descendants(rdf + "Description"))
                        if (description.Elements().Any(e => !connus.Contains(e.Name.NamespaceName)))
                            _xmp.Append(description.ToString(SaveOptions.DisableFormatting)).Append('\n');
                }
            }
        }

        public static DocumentOperation LoadFile(string filePath)
            => new(PdfReader.Open(filePath, PdfDocumentOpenMode.Modify));

        /// <summary>Joint un fichier : flux /EmbeddedFile, spécification /Filespec dans /Names/EmbeddedFiles
        /// et dans /AF du catalogue.</summary>
        public DocumentOperation AddAttachment(DocumentAttachment attachment)
        {
            var octets = File.ReadAllBytes(attachment.FilePath);
            var nom = attachment.AttachmentName ?? Path.GetFileName(attachment.FilePath);

            var flux = new PdfDictionary(_pdf);
            flux.Elements.SetName("/Type", "/EmbeddedFile");
            if (attachment.MimeType is not null)
                flux.Elements.SetName("/Subtype", "/" + attachment.MimeType);
            var parametres = new PdfDictionary(_pdf);
            parametres.Elements.SetInteger("/Size", octets.Length);
            if (attachment.CreationDate is { } creation)
                parametres.Elements.SetDateTime("/CreationDate", creation);
            if (attachment.ModificationDate is { } modification)
                parametres.Elements.SetDateTime("/ModDate", modification);
            flux.Elements["/Params"] = parametres;
            flux.CreateStream(octets);
            _pdf.Internals.AddObject(flux);

            var fichiers = new PdfDictionary(_pdf);
            fichiers.Elements.SetReference("/F", flux);
            fichiers.Elements.SetReference("/UF", flux);
            var spec = new PdfDictionary(_pdf);
            spec.Elements.SetName("/Type", "/Filespec");
            spec.Elements.SetString("/F", nom);
            spec.Elements["/UF"] = new PdfString(nom, PdfStringEncoding.Unicode);
            if (attachment.Description is not null)
                spec.Elements.SetString("/Desc", attachment.Description);
            spec.Elements.SetName("/AFRelationship", "/" + attachment.Relationship);
            spec.Elements["/EF"] = fichiers;
            _pdf.Internals.AddObject(spec);

            var catalogue = _pdf.Internals.Catalog;
            var noms = Dictionnaire(catalogue, "/Names");
            var joints = Dictionnaire(noms, "/EmbeddedFiles");
            Tableau(joints, "/Names").Elements.Add(new PdfString(attachment.Key));
            Tableau(joints, "/Names").Elements.Add(spec.Reference!);
            Tableau(catalogue, "/AF").Elements.Add(spec.Reference!);
            return this;
        }

        /// <summary>Ajoute des descriptions RDF au paquet XMP du document.</summary>
        public DocumentOperation ExtendMetadata(string metadata)
        {
            _xmp.Append(metadata).Append('\n');
            return this;
        }

        /// <summary>PDFsharp réécrit son paquet XMP à chaque enregistrement : les descriptions ajoutées
        /// y sont insérées après coup, dans le fichier écrit.</summary>
        public void Save(string filePath)
        {
            using var flux = new MemoryStream();
            _pdf.Save(flux, false);
            File.WriteAllBytes(filePath, _xmp.Length > 0 ? AjouteXmp(flux.ToArray(), _xmp.ToString()) : flux.ToArray());
        }

        /// <summary>Insère <paramref name="descriptions"/> avant la fin du paquet XMP (non compressé) d'un PDF
        /// écrit par PDFsharp, puis corrige la longueur du flux et les positions de la table xref.</summary>
        internal static byte[] AjouteXmp(byte[] pdf, string descriptions)
        {
            var texte = Latin1.GetString(pdf);
            var paquet = texte.LastIndexOf("<?xpacket begin", StringComparison.Ordinal);
            var fin = texte.IndexOf("</rdf:RDF>", paquet, StringComparison.Ordinal);
            var cle = texte.LastIndexOf("/Length ", paquet, StringComparison.Ordinal) + 8;
            var chiffres = 0;
            while (char.IsDigit(texte[cle + chiffres]))
                chiffres++;
            var ajout = Encoding.UTF8.GetBytes(descriptions);
            var longueur = (int.Parse(texte.Substring(cle, chiffres)) + ajout.Length).ToString();

            var resultat = new List<byte>(pdf.Length + ajout.Length + 8);
            resultat.AddRange(pdf.Take(cle));
            resultat.AddRange(Latin1.GetBytes(longueur));
            resultat.AddRange(pdf.Skip(cle + chiffres).Take(fin - cle - chiffres));
            resultat.AddRange(ajout);
            resultat.AddRange(pdf.Skip(fin));
            var decalage = longueur.Length - chiffres + ajout.Length;

            // Positions des objets écrits après le paquet, et celle de la table xref.
            var sortie = Latin1.GetString(resultat.ToArray());
            var xref = sortie.LastIndexOf("\nxref", StringComparison.Ordinal) + 1;
            var lignes = new StringBuilder(sortie.Substring(0, xref));
            foreach (var ligne in sortie.Substring(xref).Split('\n'))
            {
                if (ligne.Length >= 18 && long.TryParse(ligne.Substring(0, 10), out var position) && ligne[10] == ' ' && position > cle)
                    lignes.Append((position + decalage).ToString("0000000000")).Append(ligne.Substring(10));
                else if (long.TryParse(ligne, out var debut) && debut > cle && lignes.ToString().EndsWith("startxref\n", StringComparison.Ordinal))
                    lignes.Append(debut + decalage);
                else
                    lignes.Append(ligne);
                lignes.Append('\n');
            }
            lignes.Length--;
            return Latin1.GetBytes(lignes.ToString());
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");



        private PdfDictionary Dictionnaire(PdfDictionary parent, string cle)
        {
            if (parent.Elements.GetDictionary(cle) is { } d)
                return d;
            d = new PdfDictionary(_pdf);
            parent.Elements[cle] = d;
            return d;
        }

        private PdfArray Tableau(PdfDictionary parent, string cle)
        {
            if (parent.Elements.GetArray(cle) is { } a)
                return a;
            a = new PdfArray(_pdf);
            parent.Elements[cle] = a;
            return a;
        }
    }
}
