using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Bouton de choix de couleur : ouvre la palette Windows et colore le bouton avec la couleur choisie.</summary>
internal class ChoixCouleur : BoutonCampinGest
{
    private int _valeur;

    public ChoixCouleur()
    {
        Size = new Size(110, 26);
        Text = "Choisir...";
        Click += (s, e) =>
        {
            using var d = new ColorDialog { Color = Color.FromArgb(_valeur), FullOpen = true, AnyColor = true };
            if (d.ShowDialog(FindForm()) == DialogResult.OK)
            {
                Valeur = d.Color.ToArgb();
            }
        };
    }

    /// <summary>Couleur en valeur RVB avec le contraste du texte la suivant.</summary>
    public int Valeur
    {
        get => _valeur;
        set
        {
            // Any alpha in the incoming value is discarded, so a stored colour always comes back
            // with alpha 255.
            _valeur = value | unchecked((int)0xFF000000); // opaque, pour le dialogue Windows
            FondPerso = Color.FromArgb(_valeur);
            TextePerso = Clair(FondPerso) ? Color.Black : Color.White;
            Invalidate();
        }
    }

    /// <summary>
    /// Weighted brightness decides the text colour. White gives 255, so its text is black. Pure
    /// blue (0,0,255) gives about 29, so its text is white.
    /// </summary>
    private static bool Clair(Color c) => c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150;

    /// <summary>Palette de couleurs prédéfinies, distinctes.</summary>
    public static readonly int[] Palette =
    {
        Color.FromArgb(47, 111, 204).ToArgb(), Color.FromArgb(46, 139, 87).ToArgb(), Color.FromArgb(216, 90, 48).ToArgb(),
        Color.FromArgb(123, 79, 176).ToArgb(), Color.FromArgb(15, 140, 140).ToArgb(), Color.FromArgb(176, 58, 107).ToArgb(),
        Color.FromArgb(138, 109, 30).ToArgb(),  Color.FromArgb(74, 90, 112).ToArgb()
    };

    /// <summary>Couleur suivante dans la palette, selon le nombre d'éléments de la table.</summary>
    public static int Suivante(string table)
    {
        // The table name is pasted straight into the SQL text, so only letters, digits, '_' and
        // '$' are accepted, and null or empty is rejected.
        if (string.IsNullOrEmpty(table) || !table.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '$'))
        {
            throw new ArgumentException("Nom de table invalide.", nameof(table));
        }
        // The row count wraps around the palette. With 8 colours, a table of 9 rows gets
        // Palette[1].
        return Palette[Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM " + table)) % Palette.Length];
    }
}
