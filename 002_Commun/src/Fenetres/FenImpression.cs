using System.IO;
using QuestPDF.Infrastructure;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>
/// Base des fenêtres d'impression : la période de l'état (avec les périodes prédéfinies), puis
/// l'aperçu, l'impression et le PDF de l'état que la fenêtre fabrique (<see cref="Document"/>).
/// L'imprimante et le dossier des PDF choisis restent dans le fichier écran.
/// </summary>
public abstract class FenImpression : FenetreTitre
{
    /// <summary>
    /// The width fits the four bottom buttons: 105 px each at x 16, 127, 238 and 349, so the last
    /// one ends at 454 and leaves a 16 px margin.
    /// </summary>
    private const int Largeur = 470;
    private const string Section = "IMPRESSION";
    private readonly string _fichierEcran;
    private readonly ChampDate _du, _au;

    protected FenImpression(string titre, int hauteur, string fichierEcran, DateTime du, DateTime au)
        : base(titre, Largeur, hauteur)
    {
        // The chosen printer and PDF folder are saved under section IMPRESSION of this file, so
        // each window keeps its own choices.
        _fichierEcran = fichierEcran;
        BoutonsTitre(false, false);

        _du = Date("Période du", 16, 114, du);
        _au = Date("au", 258, 32, au);
        // The first date field spans 16 to 250 and the second spans 258 to 410, so this button
        // sits just right of them at 418.
        var periodes = new BoutonCampinGest { Text = "...", Location = new Point(418, 56), Size = new Size(36, 28) };
        periodes.Click += (s, e) => PeriodePredefinie.Ouvre(periodes, (d, f) => { _du.Valeur = d; _au.Valeur = f; }, true);
        Controls.Add(periodes);

        // The buttons are placed 60 px above the bottom of whatever height the derived window asks
        // for.
        int y = hauteur - 60;
        BoutonAction("Aperçu", "IA_apercu_gris_24.png", 16, y, 105).Click += (s, e) => Apercu();
        BoutonAction("Imprimer", "IA_imprimer_gris_24.png", 127, y, 105).Click += (s, e) => Imprime();
        BoutonAction("PDF", "IA_pdf_gris_24.png", 238, y, 105).Click += (s, e) => Pdf();
        Button fermer = BoutonAction("Fermer", "IA_annuler_gris_24.png", 349, y, 105);
        fermer.Click += (s, e) => Close();
        CancelButton = fermer;
    }

    /// <summary>Libellé d'un champ, à gauche de sa saisie.</summary>
    protected Label L(string texte, int x, int y)
    {
        var l = new Label { Text = texte, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false };
        Controls.Add(l);
        return l;
    }

    private ChampDate Date(string libelle, int x, int largeurLibelle, DateTime valeur)
    {
        var d = new ChampDate { Libelle = libelle, LargeurLibelle = largeurLibelle, Location = new Point(x, 56), Size = new Size(largeurLibelle + 120, 28), Valeur = valeur };
        Controls.Add(d);
        return d;
    }

    /// <summary>Premier jour de la période, null si la date n'est pas donnée.</summary>
    protected DateTime? Du => _du.Valeur;

    /// <summary>Dernier jour de la période (compris), null si la date n'est pas donnée.</summary>
    protected DateTime? Au => _au.Valeur;

    /// <summary>La période doit avoir ses deux dates ; une fin avant le début est refusée.</summary>
    protected bool PeriodeValide()
    {
        if (Du is null || Au is null)
        {
            Outils.Info("Indiquez les deux dates de la période.");
            return false;
        }
        // A one-day period (Au equal to Du) is accepted.
        if (Au < Du)
        {
            Outils.Info("La date de fin de la période doit suivre sa date de début.");
            return false;
        }
        return true;
    }

    /// <summary>La société de Paramétrage › Société, en tête des états ; null si aucune n'est saisie.</summary>
    protected static SocieteImprimee? Societe()
    {
        // Only the first row of SOCIETE is used.
        var t = Bdd.Requete("SELECT FIRST 1 NOMSOCIETE, ADRESSE, CODEPOSTAL, VILLE, LOGO FROM SOCIETE");
        if (t.Rows.Count == 0)
            return null;
        // A NULL column becomes "" through Convert.ToString, so every field comes back as a
        // trimmed string.
        string Txt(string champ) => Convert.ToString(t.Rows[0][champ])!.Trim();
        // Address lines are joined and blank lines dropped, so "1 rue\r\n\r\nBât A" gives "1 rue,
        // Bât A". With no postal code and no city the second line is "". The logo is null when the
        // column is not a byte array.
        return new SocieteImprimee(Txt("NOMSOCIETE"), string.Join(", ", Txt("ADRESSE").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)),
            (Txt("CODEPOSTAL") + " " + Txt("VILLE")).Trim(), t.Rows[0]["LOGO"] as byte[]);
    }

    /// <summary>L'état à imprimer ; null s'il n'y a rien à imprimer (le message est déjà donné).</summary>
    protected abstract IDocument? Document();

    /// <summary>Le nom proposé pour le fichier PDF.</summary>
    protected abstract string NomPdf();

    private void Apercu()
    {
        // Document() is rebuilt on every click, so each action uses the dates shown at that
        // moment.
        IDocument? etat = Document();
        if (etat is not null)
            Impression.Apercu(this, etat, Text);
    }

    /// <summary>Impression sur l'imprimante choisie ; la dernière choisie est proposée.</summary>
    private void Imprime()
    {
        IDocument? etat = Document();
        if (etat is null)
            return;
        using var choix = new PrintDialog { UseEXDialog = true };
        string imprimante = Outils.IniLit(Section, "IMPRIMANTE", "", _fichierEcran);
        // The saved printer is preselected only if it is still installed; otherwise the dialog's
        // default stays.
        if (Impression.ImprimanteInstallee(imprimante))
            choix.PrinterSettings.PrinterName = imprimante;
        if (choix.ShowDialog(this) != DialogResult.OK)
            return;
        // The printer is saved only after OK, so cancelling keeps the previous choice.
        Outils.IniEcrit(Section, "IMPRIMANTE", choix.PrinterSettings.PrinterName, _fichierEcran);
        Impression.Imprime(etat, choix.PrinterSettings.PrinterName);
    }

    /// <summary>Enregistrement en PDF, dans le dossier choisi la dernière fois.</summary>
    private void Pdf()
    {
        IDocument? etat = Document();
        if (etat is null)
            return;
        string dossier = Outils.IniLit(Section, "DOSSIERPDF", "", _fichierEcran);
        using var choix = new SaveFileDialog
        {
            Filter = "Fichiers PDF (*.pdf)|*.pdf",
            FileName = NomPdf(),
            InitialDirectory = Directory.Exists(dossier) ? dossier : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (choix.ShowDialog(this) != DialogResult.OK)
            return;
        // GetDirectoryName can return null, for example on a drive root. "" is stored then, and
        // Directory.Exists("") is false, so Documents is offered next time.
        Outils.IniEcrit(Section, "DOSSIERPDF", Path.GetDirectoryName(choix.FileName) ?? "", _fichierEcran);
        Impression.EnPDF(etat, choix.FileName);
    }
}
