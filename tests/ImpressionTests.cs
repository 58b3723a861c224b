/*
 * Builds a small project in an embedded database and feeds it to the print windows for the project
 * Gantt and for each person's step sheet. It then checks the PDF output with pdfinfo, pdftotext
 * and pdfimages. DonneesGantt rebuilds the print data the way the main window does. Pdf and LitPdf
 * turn a window's document into a paper size and flattened text for each page, and the tests
 * compare these with the expected formats, headings and lines. Chosen options are saved in the
 * folder's ECRAN.INI file and read back by a new window.
 */
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Reflection;
using System.Text.RegularExpressions;
using CalculProjet;
using QuestPDF.Infrastructure;
using Xunit;
using ZalriTix.Commun;
using ZalriTix.Etats;
using ZalriTix.Fenetres;

namespace Tests;

/// <summary>
/// Impression du projet (J17) et des étapes des collaborateurs (J18) : l'état fait par sa fenêtre d'impression,
/// sur les données d'un dossier, écrit en PDF (ou envoyé à l'imprimante CUPS-PDF) et relu par pdfinfo et pdftotext.
/// </summary>
[Collection("Bdd")]
public class ImpressionTests
{
    /// <summary>
    /// Monday 2 March 2026 at 8:00, the start of the working day.
    /// </summary>
    private static readonly DateTime Lundi = new(2026, 3, 2, 8, 0, 0);
    /// <summary>
    /// The print options file, inside whichever folder Dossier last set up.
    /// </summary>
    private static string Ecran => Path.Combine(Globales.RepDossier, "ECRAN.INI");

    /// <summary>Un dossier à deux collaborateurs et un projet : deux groupes, un enchaînement vers une étape
    /// verrouillée, une date clé, et Alice prise deux fois en même temps (un conflit).</summary>
    private static long Dossier()
    {
        // Each call makes a new temporary folder and database, so tests never share data.
        string rep = Path.Combine(Path.GetTempPath(), "ImpressionTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(rep);
        Globales.RepDossier = rep;
        Globales.gsNomBase = "IMPRESSION";
        Globales.ModeFonctionnement = "MN";
        Bdd.BaseLocale = true;
        Parametres.FichierBase = Path.Combine(rep, Dossiers.NomFichierBase);
        Bdd.MetAJourBase();
        long Ajoute(string table, string cle, params (string, object?)[] valeurs) => Bdd.AjouteId(table, valeurs.ToDictionary(v => v.Item1, v => v.Item2), cle);
        long alice = Ajoute("PERSONNE", "PECLEUNIK", ("NOMPRENOM", "Alice Martin"), ("INITIALES", "AM"));
        long bruno = Ajoute("PERSONNE", "PECLEUNIK", ("NOMPRENOM", "Bruno Petit"), ("INITIALES", "BP"));
        long projet = Ajoute("PROJET", "IDPROJET", ("NOM", "Maison Dupont"), ("CLIENT", "M. Dupont"));
        int ordre = 0;
        // Adds a line at the next ORDRE, with its duration in working minutes, and assigns the
        // listed people.
        long Ligne(string nom, TypeEtape type, long? groupe, DateTime debut, int minutes, bool verrou, params long[] qui)
        {
            long id = Ajoute("ETAPE", "IDETAPE", ("IDPROJET", projet), ("IDGROUPE", groupe), ("ORDRE", ordre++), ("NOM", nom),
                             ("TYPEETAPE", (int)type), ("DEBUT", debut), ("DUREE", minutes), ("VERROUILLEE", verrou ? 1 : 0));
            foreach (long p in qui)
                Bdd.Execute("INSERT INTO ETAPE_PERSONNE (IDETAPE, PECLEUNIK) VALUES (@E, @P)", ("@E", id), ("@P", p));
            return id;
        }
        long grosOeuvre = Ligne("Gros œuvre", TypeEtape.Groupe, null, Lundi, 0, false);
        // 960 minutes are two working days of 480 minutes, so Fondations runs from Monday 8:00 to
        // Tuesday 18:00.
        long fondations = Ligne("Fondations", TypeEtape.Etape, grosOeuvre, Lundi, 960, false, alice);
        // Starts on Wednesday, is locked and comes after Fondations; 1440 minutes make three
        // working days, ending Friday at 18:00.
        long murs = Ligne("Murs porteurs", TypeEtape.Etape, grosOeuvre, Lundi.AddDays(2), 1440, true, alice, bruno);
        Bdd.Execute("INSERT INTO ENCHAINEMENT (IDAVANT, IDAPRES) VALUES (@A, @B)", ("@A", fondations), ("@B", murs));
        long secondOeuvre = Ligne("Second œuvre", TypeEtape.Groupe, null, Lundi, 0, false);
        // The first person's second step, also on Monday, overlaps Fondations and creates the
        // conflict.
        Ligne("Électricité", TypeEtape.Etape, secondOeuvre, Lundi, 480, false, alice);
        Ligne("Réception du chantier", TypeEtape.DateCle, null, new DateTime(2026, 4, 17, 17, 0, 0), 0, false, bruno);
        return projet;
    }

    /// <summary>Les données du projet imprimé, lues comme Fen_Demarrage.ImprimePlanning les prend de l'écran.</summary>
    private static DonneesImpressionGantt DonneesGantt(long projet)
    {
        // DonneesProjet is looked up by name in the program's assembly, and its static methods are
        // called through reflection.
        var donnees = typeof(Bdd).Assembly.GetType("ZalriTix.Commun.DonneesProjet")!;
        var cal = (Calendrier)donnees.GetMethod("CalendrierEntreprise")!.Invoke(null, null)!;
        var pl = (Planning)donnees.GetMethod("ChargePlanning")!.Invoke(null, [projet, cal])!;
        // Every step on either side of an overlapping pair of occupations is flagged.
        var conflits = Planning.Conflits(pl.Occupations()).SelectMany(c => new[] { c.Item1.Etape, c.Item2.Etape }).ToHashSet();
        // Builds the initials for each step, ordered by full name, so Murs porteurs gets "AM, BP".
        var qui = Bdd.Requete("SELECT EI.IDETAPE, I.INITIALES FROM ETAPE_PERSONNE EI JOIN PERSONNE I ON I.PECLEUNIK = EI.PECLEUNIK ORDER BY I.NOMPRENOM")
            .Rows.Cast<DataRow>().GroupBy(r => Convert.ToInt64(r["IDETAPE"])).ToDictionary(g => g.Key, g => string.Join(", ", g.Select(r => r["INITIALES"])));
        var lignes = Bdd.Requete("SELECT IDETAPE, IDGROUPE, NOM, TYPEETAPE, POURCENT FROM ETAPE WHERE IDPROJET = @P ORDER BY ORDRE", ("@P", projet))
            .Rows.Cast<DataRow>().Select(r =>
            {
                long id = Convert.ToInt64(r["IDETAPE"]);
                var type = (TypeEtape)Convert.ToInt32(r["TYPEETAPE"]);
                // A group takes its span from DatesGroupe, which may be null. A key date starts
                // and ends at the same instant, and any other step ends at its planned end.
                var g = type == TypeEtape.Groupe ? pl.DatesGroupe(id) : (pl[id].Debut, type == TypeEtape.DateCle ? pl[id].Debut : pl.Fin(id));
                // The indent level is 1 for a line inside a group and 0 otherwise.
                return new LigneImpression(id, type, Convert.ToString(r["NOM"]), r["IDGROUPE"] is DBNull ? 0 : 1, g?.Debut, g?.Fin,
                    qui.TryGetValue(id, out var q) ? q : "", Convert.ToInt32(r["POURCENT"]), type != TypeEtape.Groupe && pl[id].Verrouillee, conflits.Contains(id));
            }).ToList();
        // The period runs from the earliest line start to the latest end, which needs every line
        // to have dates; here that is 02/03 to 17/04.
        return new DonneesImpressionGantt
        {
            Projet = "Maison Dupont", Client = "M. Dupont", Calendrier = cal, Lignes = lignes,
            Liens = pl.Enchainements.Select(l => (l.Avant, l.Apres)).ToList(),
            Du = lignes.Min(l => l.Debut!.Value).Date, Au = lignes.Max(l => l.Fin!.Value).Date
        };
    }

    /// <summary>
    /// Calls the window's private Document method, which returns null when the window refuses its
    /// settings, as the last test expects.
    /// </summary>
    private static IDocument? Document(FenImpression fen)
        => (IDocument?)typeof(FenImpression).GetMethod("Document", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(fen, null);

    private static string Lance(string programme, string arguments)
    {
        // Standard output is read to the end before waiting, so a full pipe cannot block the child
        // process.
        using var p = Process.Start(new ProcessStartInfo(programme, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string sortie = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return sortie;
    }

    /// <summary>Le format de chaque page du PDF (pdfinfo) et son texte (pdftotext), espaces réduits.</summary>
    private static (string[] Formats, string[] Textes) LitPdf(string fichier)
    {
        // pdfinfo prints one size line for each page, from page 1 to page 999.
        string[] formats = Regex.Matches(Lance("pdfinfo", $"-f 1 -l 999 \"{fichier}\""), @"Page +\d+ size: +(.*)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        // pdftotext ends each page with a form feed. Splitting on it and keeping as many parts as
        // there are pages drops the empty tail, and runs of whitespace become single spaces so the
        // lines compare as plain text.
        string[] textes = Lance("pdftotext", $"-layout \"{fichier}\" -").Split('\f').Take(formats.Length).Select(t => Regex.Replace(t, @"\s+", " ")).ToArray();
        return (formats, textes);
    }

    /// <summary>Le bouton PDF de la fenêtre, le fichier choisi : l'état de la fenêtre enregistré, puis relu.</summary>
    private static (string[] Formats, string[] Textes) Pdf(FenImpression fen)
    {
        // The file is written into the folder with a unique name, so each call reads its own file.
        string fichier = Path.Combine(Globales.RepDossier, Guid.NewGuid().ToString("N") + ".pdf");
        Impression.EnPDF(Document(fen)!, fichier);
        return LitPdf(fichier);
    }

    private static CheckBox Case(Form fen, string texte) => fen.Controls.OfType<CheckBox>().Single(c => c.Text == texte);

    [Fact]
    public void Imprimer_le_projet_donne_son_gantt_en_A4_ou_en_A3_sur_une_page_de_large()
    {
        var donnees = DonneesGantt(Dossier());
        using (var fen = new Fen_ImpressionGantt(donnees, Ecran))
        {
            var (formats, textes) = Pdf(fen);
            Assert.Equal(new[] { "841.89 x 595.276 pts (A4)", "841.89 x 595.276 pts (A4)" }, formats);   // 7 semaines : deux pages
            Assert.All(textes, t => Assert.Contains("Maison Dupont Période du 02/03/2026 au 17/04/2026", t));
            foreach (string ligne in new[] { "Gros œuvre 02/03 08:00 06/03 18:00", "Fondations 02/03 08:00 03/03 18:00 AM", "Murs porteurs (verrouillée) 04/03 08:00 06/03 18:00 AM, BP",
                                             "Second œuvre 02/03 08:00 02/03 18:00", "Électricité 02/03 08:00 02/03 18:00 AM", "Réception du chantier 17/04 17:00 BP" })
                Assert.All(textes, t => Assert.Contains(ligne, t));
            // Week 10 opens the period on the first page, and week 16, which holds 17 April, is on
            // the second.
            Assert.Contains("Semaine 10 · Mars 2026", textes[0]);
            Assert.Contains("Semaine 16 · Avril 2026", textes[1]);
            Case(fen, "Format A3").Checked = true;
            Case(fen, "Une page de large").Checked = true;
            // A3 with one page of width fits the whole period on one landscape page.
            Assert.Equal(new[] { "1190.55 x 841.89 pts (A3)" }, Pdf(fen).Formats);
        }
        // Les choix restent dans le fichier écran.
        using (var fen = new Fen_ImpressionGantt(donnees, Ecran))
            Assert.True(Case(fen, "Format A3").Checked && Case(fen, "Une page de large").Checked);
    }

    [Fact]
    public void Imprimer_les_etapes_des_collaborateurs_donne_une_fiche_chacun_sur_la_periode()
    {
        Dossier();
        // A period of 30 days from 2 March, ending on 1 April; the last argument is passed as 0.
        using var fen = new Fen_ImpressionIntervenants(Ecran, Lundi.Date, Lundi.Date.AddDays(30), 0);
        var (formats, textes) = Pdf(fen);
        // Portrait A4, with one page for each person.
        Assert.Equal(new[] { "595.276 x 841.89 pts (A4)", "595.276 x 841.89 pts (A4)" }, formats);
        Assert.Contains("Alice Martin Étapes du 02/03/2026 au 01/04/2026", textes[0]);
        // The Monday overlap is printed beside both of the first person's steps.
        Assert.Contains("Fondations En même temps que : Électricité · Maison Dupont", textes[0]);
        Assert.Contains("Murs porteurs Bruno Petit", textes[0]);
        Assert.Contains("Électricité En même temps que : Fondations · Maison Dupont", textes[0]);
        Assert.Contains("Bruno Petit Étapes du 02/03/2026 au 01/04/2026", textes[1]);
        Assert.Contains("Murs porteurs Alice Martin", textes[1]);
        Assert.DoesNotContain("Réception du chantier", textes[1]);     // le 17/04 : hors de la période
    }

    [Fact]
    public void Les_etats_portent_en_tete_la_societe_saisie_et_son_logo_rien_sans_societe()
    {
        using var gantt = new Fen_ImpressionGantt(DonneesGantt(Dossier()), Ecran);
        using var fiches = new Fen_ImpressionIntervenants(Ecran, Lundi.Date, Lundi.Date.AddDays(30), 0);
        // Le texte de chaque page des deux états, précédé de « logo » si le logo (40 × 20) y est (pdfimages).
        List<string> Pages() => new FenImpression[] { gantt, fiches }.SelectMany(fen =>
        {
            string fichier = Path.Combine(Globales.RepDossier, Guid.NewGuid().ToString("N") + ".pdf");
            Impression.EnPDF(Document(fen)!, fichier);
            string images = Lance("pdfimages", $"-list \"{fichier}\"");
            // The page-numbered list from pdfimages must show a 40 by 20 image on page i + 1.
            return LitPdf(fichier).Textes.Select((t, i) => (Regex.IsMatch(images, $@"^ *{i + 1} +\d+ image +40 +20 ", RegexOptions.Multiline) ? "logo " : "") + t);
        }).ToList();
        // With no company row, each page starts directly with the project name or the person's
        // name.
        Assert.All(Pages(), t => Assert.Matches("^ ?(Maison Dupont|Alice Martin|Bruno Petit) ", t));
        using var logo = new MemoryStream();
        using (var image = new Bitmap(40, 20)) image.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
        // The two-line address is expected on a single line, with its line break shown as a comma.
        Bdd.Ajoute("SOCIETE", new() { ["NOMSOCIETE"] = "Les Bâtisseurs", ["ADRESSE"] = "3 rue des Lilas\r\nBât. B", ["CODEPOSTAL"] = "69001", ["VILLE"] = "LYON", ["LOGO"] = logo.ToArray() });
        var pages = Pages();
        // Pages builds both documents again, so they pick up the company just added: two Gantt
        // pages and two sheets.
        Assert.Equal(4, pages.Count);
        Assert.All(pages, t => Assert.Matches(@"^logo  ?Les Bâtisseurs 3 rue des Lilas, Bât\. B .*69001 LYON ", t));
    }

    [Fact]
    public void Imprimer_envoie_les_pages_a_l_imprimante_a_leur_format()
    {
        using var fen = new Fen_ImpressionGantt(DonneesGantt(Dossier()), Ecran);
        Case(fen, "Format A3").Checked = Case(fen, "Une page de large").Checked = true;
        string sortie = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");   // CUPS-PDF
        // Files already in the folder are remembered, so only the newly printed file is read.
        var avant = Directory.Exists(sortie) ? Directory.GetFiles(sortie) : [];
        Impression.Imprime(Document(fen)!, new PrinterSettings().PrinterName);     // l'imprimante par défaut : CUPS-PDF ici
        string[] formats = [];
        // Polls every half second for up to 120 tries, one minute in all, because the printer
        // writes the file later.
        for (int i = 0; i < 120 && formats.Length == 0; i++, Thread.Sleep(500))
            if (Directory.Exists(sortie) && Directory.GetFiles(sortie).Except(avant).FirstOrDefault() is { } f)
                formats = LitPdf(f).Formats;
        // The printed file reports A3 rounded to whole points, unlike the PDF written directly.
        Assert.Equal(new[] { "1190 x 841 pts (A3)" }, formats);
    }

    [Fact]
    public void Une_periode_qui_finit_avant_de_commencer_est_refusee()
    {
        // Au comes before Du, so the period is invalid.
        var donnees = new DonneesImpressionGantt { Du = new DateTime(2026, 3, 10), Au = new DateTime(2026, 3, 2) };
        // A throwaway options file that lies outside any folder.
        using var fen = new Fen_ImpressionGantt(donnees, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini"));
        var messages = new List<string>();
        using var minuterie = new System.Windows.Forms.Timer { Interval = 100 };
        minuterie.Tick += (_, _) =>
        {
            // Every other open form is taken to be the message box, and its text is recorded
            // before it is closed.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != fen).ToList())   // la boîte de message de Mono
            {
                messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f));
                f.Close();
            }
        };
        minuterie.Start();
        // Document refuses the period, returns null and shows exactly one message.
        Assert.Null(Document(fen));
        Assert.Equal(new[] { "La date de fin de la période doit suivre sa date de début." }, messages);
    }
}
