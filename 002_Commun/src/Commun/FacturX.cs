/*
 * Reads a Cross Industry Invoice XML file into a FactureCII object, draws that object as an A4
 * invoice PDF with QuestPDF, and embeds the XML in a PDF together with Factur-X XMP metadata.
 * Fabrique chains the steps in order: LitXml, then DessinePdf into a temporary file when no
 * existing PDF is given, then Assemble, which derives the conformance level from the profile read
 * from the XML. Parsing is lenient: missing text becomes "", unparsable numbers become 0 and
 * unparsable dates become null, so a sparse XML still renders. Assemble reads the public mutable
 * static Relation on every call.
 */
using System.Globalization;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Commun;

/// <summary>Facture Factur-X (CII) : lecture, génération visuelle, assemblage PDF/A-3.</summary>
public static class FacturX
{
    /// <summary>
    /// rsm qualifies the root and its direct children, ram the nested business elements, and udt
    /// only the DateTimeString child that Date reads.
    /// </summary>
    private static readonly XNamespace rsm =
        "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace ram =
        "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace udt =
        "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    /// <summary>
    /// Inv parses XML amounts and dates, which use a dot as decimal mark; Fr is used only for
    /// display, giving a comma decimal mark and French grouping.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// The static constructor runs before the first use of any static member, so the license is set
    /// before DessinePdf or Assemble touch QuestPDF.
    /// </summary>
    static FacturX()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    // =============================================================
    // LECTURE DU XML
    // =============================================================

    public static FactureCII LitXml(string cheminXml)
    {
        // Load errors from a missing file or malformed XML are not caught here and reach the
        // caller of Fabrique.
        var doc = XDocument.Load(cheminXml);
        var f = new FactureCII();
        var racine = doc.Root;

        // An absent profile gives "", which NiveauConformite rejects by throwing when Assemble
        // runs.
        f.Profil = Texte(racine.Element(rsm + "ExchangedDocumentContext")
            ?.Element(ram + "GuidelineSpecifiedDocumentContextParameter")?.Element(ram + "ID"));

        var entete = racine.Element(rsm + "ExchangedDocument");
        f.Numero = Texte(entete?.Element(ram + "ID"));
        f.Date = Date(entete?.Element(ram + "IssueDateTime"));

        // Each IncludedNote adds one entry, an empty string if Content is missing; the fallback to
        // an empty sequence keeps the loop valid when the header is absent.
        foreach (var note in entete?.Elements(ram + "IncludedNote") ?? Enumerable.Empty<XElement>())
            f.Notes.Add(Texte(note.Element(ram + "Content")));

        var transaction = racine.Element(rsm + "SupplyChainTradeTransaction");

        // Lignes (BASIC)
        foreach (var l in transaction.Elements(ram + "IncludedSupplyChainTradeLineItem"))
        {
            // Every line item is added even when sub-elements are missing, with "" or 0 in their
            // place. TotalHT is taken as stated and is not recomputed from price times quantity.
            f.Lignes.Add(new FactureCII.Ligne
            {
                Num = Texte(l.Element(ram + "AssociatedDocumentLineDocument")?.Element(ram + "LineID")),
                Libelle = Texte(l.Element(ram + "SpecifiedTradeProduct")?.Element(ram + "Name")),
                PrixUnitaireHT = Nombre(l.Element(ram + "SpecifiedLineTradeAgreement")
                    ?.Element(ram + "NetPriceProductTradePrice")?.Element(ram + "ChargeAmount")),
                Quantite = Nombre(l.Element(ram + "SpecifiedLineTradeDelivery")
                    ?.Element(ram + "BilledQuantity")),
                TauxTva = Nombre(l.Element(ram + "SpecifiedLineTradeSettlement")
                    ?.Element(ram + "ApplicableTradeTax")?.Element(ram + "RateApplicablePercent")),
                TotalHT = Nombre(l.Element(ram + "SpecifiedLineTradeSettlement")
                    ?.Element(ram + "SpecifiedTradeSettlementLineMonetarySummation")
                    ?.Element(ram + "LineTotalAmount")),
            });
        }

        // Parties
        var accords = transaction.Element(ram + "ApplicableHeaderTradeAgreement");
        // LitPartie returns a fresh Partie rather than null, so DessinePdf can read Vendeur and
        // Acheteur fields without null checks.
        f.Vendeur = LitPartie(accords?.Element(ram + "SellerTradeParty"));
        f.Acheteur = LitPartie(accords?.Element(ram + "BuyerTradeParty"));

        // Règlement
        var reglement = transaction.Element(ram + "ApplicableHeaderTradeSettlement");
        f.Devise = Texte(reglement?.Element(ram + "InvoiceCurrencyCode"));

        // Each header tax breakdown becomes a (rate, basis, amount) tuple in document order.
        // DessinePdf prints one totals row per tuple.
        foreach (var t in reglement?.Elements(ram + "ApplicableTradeTax") ?? Enumerable.Empty<XElement>())
        {
            f.Tva.Add((
                Nombre(t.Element(ram + "RateApplicablePercent")),
                Nombre(t.Element(ram + "BasisAmount")),
                Nombre(t.Element(ram + "CalculatedAmount"))));
        }

        // The due date sits under the payment terms; null when absent, and DessinePdf then omits
        // the due-date line.
        f.Echeance = Date(reglement?.Element(ram + "SpecifiedTradePaymentTerms")
            ?.Element(ram + "DueDateDateTime"));

        // Header totals are copied as stated, not summed from the lines or the tax breakdowns.
        var totaux = reglement?.Element(ram + "SpecifiedTradeSettlementHeaderMonetarySummation");
        f.TotalHT = Nombre(totaux?.Element(ram + "TaxBasisTotalAmount"));
        f.TotalTVA = Nombre(totaux?.Element(ram + "TaxTotalAmount"));
        f.TotalTTC = Nombre(totaux?.Element(ram + "GrandTotalAmount"));
        f.NetAPayer = Nombre(totaux?.Element(ram + "DuePayableAmount"));

        return f;
    }

    /// <summary>
    /// Reads the name, legal ID, email, first address line, postcode, city, country and tax
    /// registration of one party.
    /// </summary>
    private static FactureCII.Partie LitPartie(XElement? p)
    {
        var r = new FactureCII.Partie();
        if (p == null) return r;

        r.Nom = Texte(p.Element(ram + "Name"));
        r.Siren = Texte(p.Element(ram + "SpecifiedLegalOrganization")?.Element(ram + "ID"));
        r.Email = Texte(p.Element(ram + "DefinedTradeContact")
            ?.Element(ram + "EmailURIUniversalCommunication")?.Element(ram + "URIID"));

        var adr = p.Element(ram + "PostalTradeAddress");
        r.Adresse = Texte(adr?.Element(ram + "LineOne"));
        r.CP = Texte(adr?.Element(ram + "PostcodeCode"));
        r.Ville = Texte(adr?.Element(ram + "CityName"));
        r.Pays = Texte(adr?.Element(ram + "CountryID"));

        r.Tva = Texte(p.Element(ram + "SpecifiedTaxRegistration")?.Element(ram + "ID"));
        return r;
    }

    /// <summary>
    /// Value concatenates all descendant text, and the trim strips indentation whitespace from
    /// pretty-printed XML.
    /// </summary>
    private static string Texte(XElement? e) => e?.Value.Trim() ?? "";

    /// <summary>
    /// NumberStyles.Number accepts a sign, a decimal point and surrounding whitespace. Empty or
    /// unparsable text yields 0, which cannot be told apart from a real zero.
    /// </summary>
    private static decimal Nombre(XElement? e)
        => decimal.TryParse(Texte(e), NumberStyles.Number, Inv, out var d) ? d : 0m;

    /// <summary>
    /// Takes the wrapping element (for example IssueDateTime) and reads its udt child. Only eight
    /// digits in year-month-day order parse, giving midnight with unspecified kind; anything else
    /// gives null.
    /// </summary>
    private static DateTime? Date(XElement? parent)
        => DateTime.TryParseExact(Texte(parent?.Element(udt + "DateTimeString")), "yyyyMMdd",
                                  Inv, DateTimeStyles.None, out var d) ? d : null;

    // =============================================================
    // NIVEAU DU PROFIL
    // =============================================================

    /// <summary>Cf. §7.7 de la spécification Factur-X : valeur de fx:ConformanceLevel.</summary>
    public static string NiveauConformite(string profil)
    {
        // The tests are ordinal, case-sensitive substring checks, and their order matters.
        // "basicwl" contains "basic", so it must be tested first. Keyword tests precede the EN
        // 16931 prefix test, so a profile matching both maps to the keyword level. Anything
        // unmatched, including "", throws.
        if (profil.Contains("extended"))            return "EXTENDED";
        if (profil.Contains("basicwl"))             return "BASIC WL";
        if (profil.Contains("minimum"))             return "MINIMUM";
        if (profil.Contains("basic"))               return "BASIC";
        if (profil.StartsWith("urn:cen.eu:en16931:2017")) return "EN 16931";
        throw new InvalidOperationException("Profil Factur-X non reconnu : " + profil);
    }

    // =============================================================
    // PDF VISUEL
    // =============================================================

    private static string Euro(decimal v) => v.ToString("N2", Fr) + " €";

    /// <summary>
    /// Builds one page descriptor; QuestPDF flows the content onto further pages when the line
    /// table is long, repeating header and footer on each. FactureCII must already hold non-null
    /// parties, which LitXml guarantees.
    /// </summary>
    public static void DessinePdf(FactureCII f, string cheminPdf)
    {
        // Burgundy for titles and the grand total, grey for table headers and small print, light
        // grey for alternate rows.
        string bordeaux = "#AD1D3A", gris = "#5D5E5E", grisClair = "#F4F4F4";

        var document = Document.Create(document => document.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(40);
            page.DefaultTextStyle(t => t.FontSize(9.5f).FontColor("#333333"));

            page.Header().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(f.Vendeur.Nom).FontSize(14).Bold().FontColor(bordeaux);
                    c.Item().Text(f.Vendeur.Adresse);
                    c.Item().Text(f.Vendeur.CP + " " + f.Vendeur.Ville);
                    // Optional identifiers print only when LitXml found them; an empty string
                    // means absent.
                    if (f.Vendeur.Siren != "") c.Item().Text("SIREN : " + f.Vendeur.Siren);
                    if (f.Vendeur.Tva != "") c.Item().Text("TVA : " + f.Vendeur.Tva);
                    if (f.Vendeur.Email != "") c.Item().Text(f.Vendeur.Email);
                });
                row.ConstantItem(200).AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text("FACTURE").FontSize(20).Bold().FontColor(bordeaux);
                    c.Item().AlignRight().Text("N° " + f.Numero).Bold();
                    // In a custom format "/" is replaced by the current culture's date separator,
                    // so the printed separator depends on the machine's culture.
                    if (f.Date != null) c.Item().AlignRight().Text("Date : " + f.Date.Value.ToString("dd/MM/yyyy"));
                    if (f.Echeance != null) c.Item().AlignRight().Text("Échéance : " + f.Echeance.Value.ToString("dd/MM/yyyy"));
                });
            });

            page.Content().PaddingTop(20).Column(col =>
            {
                col.Item().AlignRight().Width(260).Border(0.5f).BorderColor("#D9D9D9").Padding(10).Column(c =>
                {
                    c.Item().Text("Client").FontSize(8).FontColor(gris);
                    c.Item().Text(f.Acheteur.Nom).Bold();
                    c.Item().Text(f.Acheteur.Adresse);
                    c.Item().Text(f.Acheteur.CP + " " + f.Acheteur.Ville);
                    if (f.Acheteur.Siren != "") c.Item().Text("SIREN : " + f.Acheteur.Siren);
                    if (f.Acheteur.Tva != "") c.Item().Text("TVA : " + f.Acheteur.Tva);
                });

                // Five relative columns in the ratio 5:1:2:1:2, so the description takes 5 of 11
                // width units.
                col.Item().PaddingTop(20).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(5); c.RelativeColumn(1); c.RelativeColumn(2);
                        c.RelativeColumn(1); c.RelativeColumn(2);
                    });
                    t.Header(h =>
                    {
                        // The boolean flags right-align the four numeric headers so they sit over
                        // their right-aligned values.
                        foreach (var (lib, droite) in new[] {
                            ("Désignation", false), ("Qté", true), ("P.U. HT", true),
                            ("TVA", true), ("Total HT", true) })
                        {
                            var cell = h.Cell().Background(gris).Padding(5);
                            (droite ? cell.AlignRight() : cell).Text(lib)
                                .Bold().FontColor(Colors.White);
                        }
                    });

                    // i starts at 0 and is post-incremented, so the first row is white, the second
                    // light grey, and so on.
                    int i = 0;
                    foreach (var l in f.Lignes)
                    {
                        string bg = i++ % 2 == 0 ? Colors.White : grisClair;
                        t.Cell().Background(bg).Padding(5).Text(l.Libelle);
                        // "0.###" keeps up to three decimals and drops trailing zeros: 2.500
                        // prints as 2,5 and 3 as 3.
                        t.Cell().Background(bg).Padding(5).AlignRight()
                            .Text(l.Quantite.ToString("0.###", Fr));
                        // Euro formats with two decimals in fr-FR and appends the euro sign, so
                        // 1234.5 becomes 1 234,50 € with the culture's group separator.
                        t.Cell().Background(bg).Padding(5).AlignRight().Text(Euro(l.PrixUnitaireHT));
                        t.Cell().Background(bg).Padding(5).AlignRight()
                            .Text(l.TauxTva.ToString("0.##", Fr) + " %");
                        t.Cell().Background(bg).Padding(5).AlignRight().Text(Euro(l.TotalHT));
                    }
                });

                // Totals block of fixed width 260, right-aligned under the table. The local Ligne
                // appends one row to this column, with the label on the left and the value in a
                // 100-point right-aligned cell.
                col.Item().PaddingTop(15).AlignRight().Width(260).Column(c =>
                {
                    void Ligne(string lib, string val, bool fort = false)
                    {
                        c.Item().Row(r =>
                        {
                            var gauche = r.RelativeItem().Text(lib);
                            var droite = r.ConstantItem(100).AlignRight().Text(val);
                            if (fort)
                            {
                                gauche.Bold().FontColor(bordeaux);
                                droite.Bold().FontColor(bordeaux);
                            }
                        });
                    }
                    Ligne("Total HT", Euro(f.TotalHT));
                    // One row per tax breakdown, showing the rate and its basis; the tax lines are
                    // not checked against the line items.
                    foreach (var (taux, baseHt, tva) in f.Tva)
                        Ligne("TVA " + taux.ToString("0.##", Fr) + " % sur " + Euro(baseHt), Euro(tva));
                    Ligne("Total TTC", Euro(f.TotalTTC), fort: true);
                    // The net-to-pay row appears only when the stated amount differs from the
                    // grand total.
                    if (f.NetAPayer != f.TotalTTC)
                        Ligne("Net à payer", Euro(f.NetAPayer), fort: true);
                });

                // The notes section is added only when at least one note exists; empty notes still
                // take a line.
                if (f.Notes.Count > 0)
                    col.Item().PaddingTop(30).Column(c =>
                    {
                        foreach (var n in f.Notes)
                            c.Item().Text(n).FontSize(8).FontColor(gris);
                    });
            });

            // The footer shows "Page n / total", with both numbers filled in by QuestPDF at layout
            // time.
            page.Footer().AlignCenter().Text(t =>
            {
                t.Span("Page ").FontSize(8);
                t.CurrentPageNumber().FontSize(8);
                t.Span(" / ").FontSize(8);
                t.TotalPages().FontSize(8);
            });
        }))
        .WithMetadata(new DocumentMetadata
        {
            Title = "Facture " + f.Numero,
            Author = f.Vendeur.Nom,
            Subject = "Facture " + f.Numero,
            Language = "fr-FR"
        })
        .WithSettings(new DocumentSettings { PDFA_Conformance = PDFA_Conformance.PDFA_3B });

        // The settings request PDF/A-3b, so the visual already conforms to the archival level that
        // Assemble builds on when it attaches the XML.
        document.GeneratePdf(cheminPdf);
    }

    // =============================================================
    // ASSEMBLAGE PDF/A-3
    // =============================================================

    public static DocumentOperation.DocumentAttachmentRelationship Relation = DocumentOperation.DocumentAttachmentRelationship.Data;

    /// <summary>
    /// Loads the visual PDF, embeds the XML file, extends the XMP metadata and writes a new file to
    /// cheminSortie; the input PDF is left unchanged. NiveauConformite is evaluated inside the
    /// chain, so an unknown profile throws before Save is reached.
    /// </summary>
    public static void Assemble(string cheminPdf, string cheminXml, string profil, string cheminSortie)
    {
        // Key and AttachmentName must equal the fx:DocumentFileName value written by
        // MetadonneesXmp. UtcNow is read twice, so creation and modification times can differ by a
        // few ticks.
        DocumentOperation
            .LoadFile(cheminPdf)
            .AddAttachment(new DocumentOperation.DocumentAttachment
            {
                Key = "factur-x.xml",                       // §6.4.1
                FilePath = cheminXml,
                AttachmentName = "factur-x.xml",
                MimeType = "text/xml",
                Description = "Factur-X Invoice",
                Relationship = Relation,                    // AFRelationship = /Data
                CreationDate = DateTime.UtcNow,
                ModificationDate = DateTime.UtcNow
            })
            .ExtendMetadata(MetadonneesXmp(NiveauConformite(profil)))   // §6.4.3
            .Save(cheminSortie);
    }

    /// <summary>
    /// Returns two rdf:Description fragments. The first sets the fx values, with the conformance
    /// level interpolated. The second declares the fx namespace and its four properties as a PDF/A
    /// extension schema, since PDF/A requires a schema for custom XMP properties. The rdf prefix is
    /// not declared here, so the fragments rely on the enclosing metadata to declare it.
    /// </summary>
    internal static string MetadonneesXmp(string niveau)
    {
        // In a raw string literal the indentation of the closing quotes is removed from every
        // line, so the XML starts at column zero.
        return $"""
            <rdf:Description xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" rdf:about="">
                <fx:ConformanceLevel>{niveau}</fx:ConformanceLevel>
                <fx:DocumentType>INVOICE</fx:DocumentType>
                <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
                <fx:Version>1.0</fx:Version>
            </rdf:Description>
            <rdf:Description xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
                             xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#"
                             xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#"
                             rdf:about="">
            <pdfaExtension:schemas>
                <rdf:Bag>
                    <rdf:li rdf:parseType="Resource">
                        <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
                        <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
                        <pdfaSchema:prefix>fx</pdfaSchema:prefix>
                        <pdfaSchema:property>
                            <rdf:Seq>
                                <rdf:li rdf:parseType="Resource">
                                    <pdfaProperty:name>DocumentFileName</pdfaProperty:name>
                                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                                    <pdfaProperty:category>external</pdfaProperty:category>
                                    <pdfaProperty:description>name of the embedded XML invoice file</pdfaProperty:description>
                                </rdf:li>
                                <rdf:li rdf:parseType="Resource">
                                    <pdfaProperty:name>DocumentType</pdfaProperty:name>
                                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                                    <pdfaProperty:category>external</pdfaProperty:category>
                                    <pdfaProperty:description>INVOICE</pdfaProperty:description>
                                </rdf:li>
                                <rdf:li rdf:parseType="Resource">
                                    <pdfaProperty:name>Version</pdfaProperty:name>
                                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                                    <pdfaProperty:category>external</pdfaProperty:category>
                                    <pdfaProperty:description>The actual version of the Factur-X XML schema</pdfaProperty:description>
                                </rdf:li>
                                <rdf:li rdf:parseType="Resource">
                                    <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>
                                    <pdfaProperty:valueType>Text</pdfaProperty:valueType>
                                    <pdfaProperty:category>external</pdfaProperty:category>
                                    <pdfaProperty:description>The conformance level of the embedded Factur-X data</pdfaProperty:description>
                                </rdf:li>
                            </rdf:Seq>
                        </pdfaSchema:property>
                    </rdf:li>
                </rdf:Bag>
            </pdfaExtension:schemas>
            </rdf:Description>
            """;
    }

    // =============================================================
    // CHAÎNE COMPLÈTE
    // =============================================================

    /// <summary>XML seul en entrée : génère le PDF visuel puis assemble.</summary>
    /// <param name="cheminPdfExistant">PDF portant déjà le visuel ; null pour le produire par QuestPDF.</param>
    public static string Fabrique(string cheminXml, string? cheminPdfExistant, string cheminSortie)
    {
        // The XML is read first because its profile is needed by Assemble, and its content by
        // DessinePdf when no PDF is supplied.
        var facture = LitXml(cheminXml);

        // The null-forgiving operator only silences the compiler; IsNullOrWhiteSpace below handles
        // null, empty and blank paths alike.
        string pdfSource = cheminPdfExistant!;
        string? temporaire = null;

        if (string.IsNullOrWhiteSpace(pdfSource))
        {
            // A GUID in "N" format gives 32 hex digits without hyphens, so concurrent calls get
            // distinct temporary files.
            temporaire = Path.Combine(Path.GetTempPath(), "facture-visuel-" + Guid.NewGuid().ToString("N") + ".pdf");
            DessinePdf(facture, temporaire);
            pdfSource = temporaire;
        }

        // The finally block deletes the temporary visual even when Assemble throws. A PDF supplied
        // by the caller is never deleted, because temporaire stays null in that case.
        try
        {
            Assemble(pdfSource, cheminXml, facture.Profil, cheminSortie);
        }
        finally
        {
            if (temporaire != null && File.Exists(temporaire)) File.Delete(temporaire);
        }
        // Returns the output path unchanged so callers can chain on it.
        return cheminSortie;
    }
}
