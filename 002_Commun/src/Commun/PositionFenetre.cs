namespace ZalriTix.Commun;

/// <summary>
/// Mémorise la position (et éventuellement la taille) des fenêtres dans HKCU,
/// pour les rouvrir là où elles ont été fermées la fois précédente.
/// </summary>
public static class PositionFenetre
{
    private static string Cle(Form f) => @"Software\BELVIDEX\ELMEFEN\Fenetres\" + Procedures.NomFenetre(f);

    /// <summary>
    /// The weak table drops an entry together with its form. The StrongBox lets a later Memorise
    /// call turn size saving on for handlers that are already attached.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, System.Runtime.CompilerServices.StrongBox<bool>>
        Branchees = new();

    /// <summary>
    /// Mémorise la position de la fenêtre, et sa taille quand avecTaille est vrai.
    /// Sans valeur (null), la taille n'est mémorisée que pour une fenêtre
    /// redimensionnable (Sizable ou SizableToolWindow).
    /// Rappeler la méthode avec avecTaille = true ajoute la taille à une fenêtre
    /// déjà branchée.
    /// </summary>
    public static void Memorise(Form f, bool? avecTaille = true)
    {
        // A second call never adds handlers again. It can only switch size saving on, never off.
        if (Branchees.TryGetValue(f, out var etat))
        {
            if (avecTaille == true) etat.Value = true;
            return;
        }
        etat = new System.Runtime.CompilerServices.StrongBox<bool>(avecTaille == true);
        Branchees.Add(f, etat);

        f.Load += (_, _) =>
        {
            // La fenêtre est d'abord mise à l'échelle de l'écran, puis replacée.
            EchelleEcran.Applique(f);
            // Only the first call's argument is captured here. The choice for null is made at
            // Load, from the border style the form has at that moment.
            if (avecTaille == null)
                // Sans choix explicite, la taille n'est mémorisée que pour une
                // fenêtre redimensionnable.
                if (f.FormBorderStyle == FormBorderStyle.Sizable
                    || f.FormBorderStyle == FormBorderStyle.SizableToolWindow)
                    etat.Value = true;
            Restaure(f, etat.Value);
        };
        // The position is saved on every close, even when it was not restored at load. Registry
        // errors are ignored.
        f.FormClosing += (_, _) => Sauve(f);
    }

    private static void Restaure(Form f, bool avecTaille)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Cle(f));
            if (k == null) return;
            // A missing or non-numeric value gives int.MinValue. Values are stored as
            // invariant-culture strings.
            int Lit(string nom) => int.TryParse(Convert.ToString(k.GetValue(nom),
                System.Globalization.CultureInfo.InvariantCulture), out var v)
                ? v : int.MinValue;

            int x = Lit("X"), y = Lit("Y"), w = Lit("Largeur"), h = Lit("Hauteur");
            // Width and height must be positive even when the size is not restored. X and Y may be
            // negative, for a screen to the left of the main one.
            if (x == int.MinValue || y == int.MinValue || w <= 0 || h <= 0) return;

            // Example: saved at 96 DPI and restored at 144 DPI gives a factor of 1.5, so X 100
            // becomes 150 and a width of 800 becomes 1200. A missing value counts as 96.
            int ppp = Lit("Ppp");
            if (ppp <= 0) ppp = 96;
            if (ppp != EchelleEcran.Ppp(f))
            {
                // Enregistrée à un autre réglage d'affichage : pixels convertis
                float facteur = (float)EchelleEcran.Ppp(f) / ppp;
                x = (int)Math.Round(x * facteur);
                y = (int)Math.Round(y * facteur);
                w = (int)Math.Round(w * facteur);
                h = (int)Math.Round(h * facteur);
            }

            // Avec la taille : celle mémorisée, sans descendre sous la taille
            // minimale. Sans : la taille actuelle de la fenêtre est gardée.
            var r = avecTaille
                ? new Rectangle(x, y, Math.Max(w, f.MinimumSize.Width),
                    Math.Max(h, f.MinimumSize.Height))
                : new Rectangle(x, y, f.Width, f.Height);

            // La fenêtre doit retrouver un endroit utilisable : la barre de titre
            // doit tomber sur un écran (débranchement d'un écran secondaire, etc.).
            var titre = new Rectangle(r.X, r.Y, r.Width, 30);
            if (!Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(titre))) return;

            f.StartPosition = FormStartPosition.Manual;
            // Avec Maximized, la taille normale est réglée d'abord pour la
            // restauration de l'état Maximized ensuite.
            if (avecTaille) f.WindowState = FormWindowState.Normal;
            f.Bounds = r;
            if (avecTaille && Lit("Etat") == 2) f.WindowState = FormWindowState.Maximized;
        }
        catch { }
    }

    private static void Sauve(Form f)
    {
        try
        {
            // Position et taille normales (celles d'avant réduction/maximisation)
            var r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Cle(f));
            k.SetValue("X", r.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.SetValue("Y", r.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.SetValue("Largeur", r.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.SetValue("Hauteur", r.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.SetValue("Ppp", EchelleEcran.Ppp(f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            k.SetValue("Etat", f.WindowState == FormWindowState.Maximized ? "2" : "0");
        }
        catch { }
    }
}
