using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>
/// Le thème TELRALOR des fenêtres : polices, couleurs (bordeaux, gris, et les teintes du calendrier de Look),
/// style des boutons et des tables, images IA_*.png du dossier des images.
/// </summary>
public static class Theme
{
    // ---------- polices ----------

    /// <summary>Police des libellés, saisies, menus et tables.</summary>
    public static readonly Font Police = new Font("Segoe UI", 9f);

    /// <summary>Police des titres (bandeau des fenêtres, libellés importants).</summary>
    public static readonly Font PoliceTitre = new Font("Segoe UI", 9.75f, FontStyle.Bold);

    /// <summary>Police des touches du clavier virtuel.</summary>
    public static readonly Font PoliceTouche = new Font("Segoe UI", 11f);

    // ---------- couleurs ----------

    /// <summary>Bordeaux TELRALOR (#AD1D3A) : bandeaux, bouton principal, champ qui a le focus.</summary>
    public static readonly Color Bordeaux = Color.FromArgb(173, 29, 58);

    /// <summary>Bordeaux foncé : bouton bordeaux survolé ou enfoncé (comme RenduMenuTelralor).</summary>
    private static readonly Color BordeauxFonce = Color.FromArgb(139, 22, 48);

    /// <summary>Gris des libellés (#5D5E5E).</summary>
    public static readonly Color Gris = Color.FromArgb(93, 94, 94);

    /// <summary>Texte des saisies et des valeurs (#1B2B3C).</summary>
    public static readonly Color Texte = Color.FromArgb(27, 43, 60);

    /// <summary>Bordure des fenêtres et des boutons (Look.Cadre).</summary>
    public static readonly Color Bordure = Color.FromArgb(211, 220, 230);

    /// <summary>Bordure d'un champ de saisie sans le focus.</summary>
    public static readonly Color BordureChamp = Color.FromArgb(208, 208, 208);

    /// <summary>Fond d'un champ désactivé (#F4F4F4).</summary>
    public static readonly Color FondGrise = Color.FromArgb(244, 244, 244);

    /// <summary>Trait des séparateurs (Look.Cadre).</summary>
    public static readonly Color Separateur = Color.FromArgb(211, 220, 230);

    /// <summary>Fond du clavier virtuel (Look.Fond).</summary>
    public static readonly Color FondClavier = Color.FromArgb(236, 240, 245);

    /// <summary>Fond d'une touche du clavier virtuel.</summary>
    public static readonly Color FondTouche = Color.White;

    /// <summary>Texte d'une touche du clavier virtuel.</summary>
    public static readonly Color TexteTouche = Color.FromArgb(27, 43, 60);

    /// <summary>Fond d'un bouton blanc survolé (Look.Fond).</summary>
    private static readonly Color Survol = Color.FromArgb(236, 240, 245);

    // ---------- boutons ----------

    /// <summary>Bouton d'action (OK, Annuler...) : blanc bordé, image à gauche du texte, à la marge donnée.</summary>
    public static void StyleBoutonAction(Button b, string image, int marge = 4)
    {
        StyleBoutonBlanc(b);
        b.ForeColor = Gris;
        b.Font = Police;
        Image? img = ChargeImage(image);
        if (img == null) return;    // sans image, le texte seul
        b.Image = img;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.Padding = new Padding(marge, 0, marge, 0);
    }

    /// <summary>Bouton du bandeau de titre (fermer, agrandir, réduire) : bordeaux, image blanche ; sans image, un signe.</summary>
    public static void StyleBoutonTitre(Button b, string image)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = BordeauxFonce;
        b.FlatAppearance.MouseDownBackColor = BordeauxFonce;
        b.BackColor = Bordeaux;
        b.ForeColor = Color.White;
        b.TabStop = false;
        b.Cursor = Cursors.Hand;
        b.Image = ChargeImage(image);
        if (b.Image != null) return;
        b.Padding = Padding.Empty;
        b.Font = Police;
        b.Text = image.IndexOf("fermer", StringComparison.OrdinalIgnoreCase) >= 0 ? "×"
            : image.IndexOf("agrandir", StringComparison.OrdinalIgnoreCase) >= 0 ? "□" : "–";
    }

    /// <summary>Bouton image seule (choix d'un répertoire...) : blanc bordé ; sans image, « ... ».</summary>
    public static void StyleBoutonImage(Button b, string image)
    {
        StyleBoutonBlanc(b);
        b.Image = ChargeImage(image);
        b.ImageAlign = ContentAlignment.MiddleCenter;
        if (b.Image == null) { b.Text = "..."; b.ForeColor = Gris; b.Font = Police; }
    }

    private static void StyleBoutonBlanc(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Bordure;
        b.FlatAppearance.MouseOverBackColor = Survol;
        b.BackColor = Color.White;
        b.Cursor = Cursors.Hand;
    }

    // ---------- tables et zones ----------

    /// <summary>
    /// Style des tables : police du thème, tri par l'en-tête et filtres, hauteur des lignes et de l'en-tête.
    /// multiSelection : plusieurs lignes choisies à la fois (la remplaçante de la grille, stubs/Syncfusion,
    /// n'en choisit qu'une et n'a pas encore SelectionMode).
    /// </summary>
    public static void StyleTable(SfDataGrid t, bool multiSelection = true)
    {
        t.Font = Police;
        t.AllowSorting = true;
        t.AllowFiltering = true;
        t.RowHeight = 24;
        t.HeaderRowHeight = 28;
    }

    /// <summary>Zone de saisie dessinée : fond et liseré.</summary>
    public static void DessineZone(Graphics g, Rectangle zone, Color fond, Color bordure)
    {
        using (var b = new SolidBrush(fond)) g.FillRectangle(b, zone);
        using (var p = new Pen(bordure)) g.DrawRectangle(p, zone);
    }

    // ---------- images ----------

    /// <summary>
    /// Une image IA_*.png du dossier des images ; d'un PNG à plusieurs états côte à côte, le premier.
    /// null si l'image manque ou ne se lit pas (l'appelant se rabat alors sur du texte).
    /// </summary>
    public static Image? ChargeImage(string nomFichier, int nbEtats = 1)
    {
        try
        {
            string chemin = Path.Combine(Parametres.DossierImages, nomFichier);
            if (!File.Exists(chemin)) return null;
            using var flux = new MemoryStream(File.ReadAllBytes(chemin));
            using var brute = Image.FromStream(flux);
            int largeur = nbEtats > 1 ? brute.Width / nbEtats : brute.Width;
            var image = new Bitmap(largeur, brute.Height);
            using (var g = Graphics.FromImage(image))
                g.DrawImage(brute, new Rectangle(0, 0, largeur, brute.Height), new Rectangle(0, 0, largeur, brute.Height), GraphicsUnit.Pixel);
            return image;
        }
        catch (Exception) { return null; }
    }
}
