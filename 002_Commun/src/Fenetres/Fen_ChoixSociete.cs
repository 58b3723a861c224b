using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Choix du dossier à ouvrir au démarrage : la liste des dossiers du poste (voir Dossiers),
/// l'ouverture directe du dossier automatique, la création d'un dossier (monoposte ou
/// client/serveur) et la jonction, avec un code, d'un dossier du bureau depuis l'extérieur.
/// </summary>
public class Fen_ChoixSociete : FenetreTitre
{
    /// <summary>Vrai au relancement par « Changer de dossier » : le dossier automatique n'est pas ouvert d'office.</summary>
    public static bool SansOuvertureAutomatique;

    private readonly ListBox _liste;
    private readonly CheckBox _auto;
    private readonly ChampSaisie _nouveau;
    private readonly ChampSaisie _code;

    public Fen_ChoixSociete() : base("Choix du dossier", 460, 430, false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Libelle("Sélectionnez le dossier à ouvrir :", 14, 42, 432, 22, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
        _liste = new ListBox { Location = new Point(14, 68), Size = new Size(432, 170), Font = Theme.Police, IntegralHeight = false };
        _liste.DoubleClick += (s, e) => OuvreSelection();
        Controls.Add(_liste);
        _auto = new CheckBox { Text = "Ouvrir directement ce dossier aux prochains démarrages", Location = new Point(14, 244), Size = new Size(432, 22), ForeColor = Theme.Gris };
        Controls.Add(_auto);

        _nouveau = new ChampSaisie { Libelle = "Nouveau dossier :", LargeurLibelle = 130, Location = new Point(14, 280), Size = new Size(330, 28), MaxLength = 50 };
        var BT_Creer = new BoutonCampinGest { Text = "Créer", Location = new Point(352, 282), Size = new Size(94, 25) };
        _code = new ChampSaisie { Libelle = "Code du bureau :", LargeurLibelle = 130, Location = new Point(14, 316), Size = new Size(330, 28), MaxLength = 20 };
        var BT_Rejoindre = new BoutonCampinGest { Text = "Rejoindre", Location = new Point(352, 318), Size = new Size(94, 25) };
        var BT_Ouvrir = new BoutonCampinGest { Text = "Ouvrir", Location = new Point(262, 390), Size = new Size(90, 28), Principal = true };
        var BT_Annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(356, 390), Size = new Size(90, 28) };
        foreach (Control c in new Control[] { _nouveau, BT_Creer, _code, BT_Rejoindre, BT_Ouvrir, BT_Annuler }) Controls.Add(c);
        BT_Creer.Click += (s, e) => Cree();
        BT_Rejoindre.Click += (s, e) => Rejoint();
        BT_Ouvrir.Click += (s, e) => OuvreSelection();
        BT_Annuler.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        AcceptButton = BT_Ouvrir;
        CancelButton = BT_Annuler;

        Load += (s, e) => Remplit("");
        // Le dossier automatique s'ouvre sans question, sauf au changement de dossier.
        Shown += (s, e) =>
        {
            string auto = Dossiers.DossierAuto;
            if (!SansOuvertureAutomatique && auto != "" && Dossiers.Existe(auto)) Ouvre(auto);
        };
    }

    private void Remplit(string choisi)
    {
        _liste.Items.Clear();
        foreach (string nom in Dossiers.Liste()) _liste.Items.Add(nom);
        string auto = Dossiers.DossierAuto;
        int i = _liste.Items.IndexOf(choisi != "" ? choisi : auto);
        _liste.SelectedIndex = i >= 0 ? i : (_liste.Items.Count > 0 ? 0 : -1);
        _auto.Checked = auto != "" && auto == (string?)_liste.SelectedItem;
    }

    private void OuvreSelection()
    {
        if (_liste.SelectedItem is not string nom) { Outils.Info("Sélectionnez un dossier, ou créez-en un."); return; }
        Dossiers.DossierAuto = _auto.Checked ? nom : (Dossiers.DossierAuto == nom ? "" : Dossiers.DossierAuto);
        Ouvre(nom);
    }

    /// <summary>Applique la connexion du dossier et note le dossier ouvert dans les globales.</summary>
    private void Ouvre(string nom)
    {
        string mode = Dossiers.Mode(nom) == "CS" ? "CS" : "MN";
        Globales.gsNomBase = nom;
        Globales.RepDossier = Dossiers.Rep(nom);
        Globales.ModeFonctionnement = mode;
        Globales.DossierStocké = Dossiers.DossierAuto;
        if (mode == "MN") Dossiers.ConnexionMonoposte(nom);
        else if (!Dossiers.ConnexionClientServeur(nom))
        {
            // Dossier client/serveur pas encore relié à son serveur : la fenêtre de connexion le fait.
            using var connexion = new FenChoixModeTravail(nom);
            var r = connexion.ShowDialog(this);
            if (r == DialogResult.Abort) { DialogResult = DialogResult.Cancel; Close(); return; }
            if (r != DialogResult.OK) return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Cree()
    {
        string nom = _nouveau.Valeur.Trim();
        if (nom == "" || nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { Outils.Erreur("Saisissez un nom de dossier valide."); return; }
        if (Dossiers.Existe(nom)) { Outils.Erreur("Le dossier " + nom + " existe déjà."); return; }
        int choix;
        using (var mode = new Fen_ModeFonctionnement()) { mode.ShowDialog(this); choix = mode.Choix; }
        if (choix == 0) return;
        Dossiers.Cree(nom, choix == 1 ? "MN" : "CS");   // client/serveur : la connexion au serveur se fait à l'ouverture (FenChoixModeTravail)
        _nouveau.Valeur = "";
        Remplit(nom);
        Ouvre(nom);
    }

    /// <summary>PC portable hors du bureau : rejoint le dossier client/serveur du bureau avec le code qu'il a donné.</summary>
    private void Rejoint()
    {
        if (_code.Valeur.Trim() == "") { Outils.Erreur("Saisissez le code donné par le bureau (menu Paramétrage, Accès à distance)."); return; }
        try
        {
            Cursor = Cursors.WaitCursor;
            string nom = AccesDistant.RejointAvecCode(_code.Valeur.Trim());
            _code.Valeur = "";
            Remplit(nom);
            Ouvre(nom);
        }
        catch (Exception ex) { Outils.Erreur(ex.Message); }
        finally { Cursor = Cursors.Default; }
    }
}
