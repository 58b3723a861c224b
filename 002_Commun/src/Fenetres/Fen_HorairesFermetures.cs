/*
 * Edits the company's working hours through a GrilleHoraires grid and the closed-day ranges kept
 * in the FERMETURE table. On load, the grid is filled from DonneesProjet.LitHoraires(null) and the
 * closure list is read. Each change to closures is written to the database straight away and sets
 * Modifie. The hours are saved only by OK, inside a transaction. Every button and double-click
 * action runs through Protege, so an exception is reported in a message rather than leaving the
 * form.
 */
using CalculProjet;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Enums;
namespace ZalriTix.Fenetres;

/// <summary>Horaires de travail de l'entreprise et jours fermés (fériés, congés).</summary>
public class Fen_HorairesFermetures : FenetreTitre
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _fermetures;
    private readonly ComboBox _annee;
    /// <summary>
    /// Set by any closure change and by OK. Closure changes are already committed, so this stays
    /// true even if the window is then closed with Annuler.
    /// </summary>
    public bool Modifie { get; private set; }


    private readonly GrilleHoraires _grille = new();

    public Fen_HorairesFermetures() : base("Horaires et jours fermés", 1000, 420, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label { Text = "Horaires de travail de l'entreprise", Location = new Point(16, 42),
            AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte });
        _grille.Location = new Point(16, 66);
        Controls.Add(_grille);
        Controls.Add(new Label { Text = "« 1 jour » saisi dans une étape = la journée type ci-dessus (ex. 8 h).", Location = new Point(16, 340), Size = new Size(470, 20),
            ForeColor = Theme.Gris, Font = Theme.Police });
        Controls.Add(new Label { Text = "Jours fermés (fériés, congés de l'entreprise)", Location = new Point(510, 42),
            AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte });
        _fermetures = TablesSP.Table(this, 510, 66, 380, 268, AnchorStyles.Left|AnchorStyles.Top,
            ("DU", "Du", 90, "dd/MM/yyyy"), ("AU", "Au", 90, "dd/MM/yyyy"), ("LIBELLE", "Libellé", 0, null));
        _fermetures.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier); };
        int yBouton = 66;
        // The local function captures yBouton and moves it down 32 px after each button, so the
        // three buttons land at y = 66, 98 and 130.
        BoutonCampinGest BoutonCote(string texte, Action a)
        {
            var b = new BoutonCampinGest { Text = texte, Location = new Point(898, yBouton), Size = new Size(88, 26) };
            b.Click += (s, e2) => Protege(a); Controls.Add(b); yBouton += 32; return b;
        }
        BoutonCote("Ajouter", Ajouter);
        BoutonCote("Modifier", Modifier);
        BoutonCote("Supprimer", Supprimer);
        _annee = new ComboBox { Location = new Point(510, 342), Width = 70, DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Police };
        // Offers last year through ten years ahead, twelve entries, stored as boxed ints so
        // AjouteFeries can cast them back.
        for (int a = DateTime.Today.Year - 1; a <= DateTime.Today.Year + 10; a++) { _annee.Items.Add(a); }
        _annee.SelectedItem = DateTime.Today.Year;
        Controls.Add(_annee);
        var feries = new BoutonCampinGest { Text = "Ajouter les jours fériés de cette année", Location = new Point(586, 340), Size = new Size(260, 26) };
        feries.Click += (s, e) => Protege(AjouteFeries);
        Controls.Add(feries);
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(806, 384), Size = new Size(88, 26), Principal = true };
        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(898, 384), Size = new Size(88, 26) };
        ok.Click += (s, e) => Protege(Valide);
        annuler.Click += (s, e) => Close();
        Controls.Add(ok); Controls.Add(annuler);
        CancelButton = annuler;
        Load += (s, e) =>
        {
            Protege(() =>
            {
                _grille.Affiche(DonneesProjet.LitHoraires(null));
                AfficheFermetures();
            });
        };
    }

    private void AfficheFermetures()
    {
        // The selected id is read before the DataSource is replaced so the same row can be
        // selected again after the reload. An id of 0 means nothing was selected, and then nothing
        // is reselected.
        long id = TablesSP.Id(_fermetures, "IDFERMETURE");
        _fermetures.DataSource = Bdd.Requete("SELECT IDFERMETURE, DU, AU, LIBELLE FROM FERMETURE ORDER BY DU");
        if (id != 0) TablesSP.Selectionne(_fermetures, "IDFERMETURE", id);
    }

    private void Ajouter()
    {
        using var f = new Fiche_Fermeture(0);
        if (f.ShowDialog(this) == DialogResult.OK) { Modifie = true; AfficheFermetures(); }
    }

    private void Modifier()
    {
        long id = TablesSP.Id(_fermetures, "IDFERMETURE");
        // With no selected row, or when the user declines, nothing happens.
        if (id == 0) return;
        using var f = new Fiche_Fermeture(id);
        if (f.ShowDialog(this) == DialogResult.OK) { Modifie = true; AfficheFermetures(); }
    }

    private void Supprimer()
    {
        long id = TablesSP.Id(_fermetures, "IDFERMETURE");
        if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer ce jour fermé ?")) return;
        Bdd.Execute("DELETE FROM FERMETURE WHERE IDFERMETURE = @I", ("@I", id));
        Modifie = true;
        AfficheFermetures();
    }

    private void AjouteFeries()
    {
        int a = (int)_annee.SelectedItem!;
        // All existing ranges are loaded once. A holiday is skipped when it falls inside any of
        // them, bounds included, so a multi-day closure that covers a holiday prevents a duplicate
        // entry.
        var existants = Bdd.Requete("SELECT DU, AU FROM FERMETURE")
            .Rows.Cast<System.Data.DataRow>().Select(r => (Convert.ToDateTime(r["DU"]).Date, Convert.ToDateTime(r["AU"]).Date)).ToList();
        int n = 0;
        foreach (var (jour, nom) in JoursFeries.France(a))
        {
            var d = jour.ToDateTime(TimeOnly.MinValue);
            if (existants.Any(x => x.Item1 <= d && d <= x.Item2)) continue;
            // Each holiday is stored as a one-day range, with DU equal to AU.
            Bdd.Execute("INSERT INTO FERMETURE (DU, AU, LIBELLE) VALUES (@D, @D, @L)", ("@D", d), ("@L", nom));
            n++;
        }
        // The list is reloaded only when at least one row was inserted.
        if (n > 0) { Modifie = true; AfficheFermetures(); }
        Outils.Info(n == 0 ? "Les jours fériés de " + a + " sont déjà tous dans la liste."
            : n + " jour(s) férié(s) de " + a + " ajouté(s).");
    }

    private void Valide()
    {
        var h = _grille.Lit();
        // A null result means the grid rejected the entry, and the window stays open.
        if (h == null) return;
        Bdd.TransactionDebut();
        // On failure the transaction is rolled back and the exception is rethrown to Protege.
        // DialogResult is then never set, so the window stays open.
        try { DonneesProjet.EnregistreHoraires(null, h); Bdd.TransactionFin(); } catch { Bdd.TransactionAnnule(); throw; }
        Modifie = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Protege(Action a)
    {
        try { a(); } catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    public static bool Ouvre(IWin32Window parent)
    {
        // Without the P_INTERVENANT right, the window is never shown and the caller gets false.
        if (!Droits.Autorise("P_INTERVENANT"))
        {
            return false;
        }
        using var f = new Fen_HorairesFermetures();
        f.ShowDialog(parent);
        // Returns Modifie whichever button closed the window, so the caller can refresh after
        // closure changes even when the user chose Annuler.
        return f.Modifie;
    }
}
