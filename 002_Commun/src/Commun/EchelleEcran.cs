using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Mise à l'échelle des fenêtres dessinées à 96 DPI selon le DPI de l'écran, une seule fois par fenêtre.
    /// </summary>
    public static class EchelleEcran
    {
        /// <summary>Vrai pendant une mise à l'échelle Scale().</summary>
        [ThreadStatic] public static bool EnCours;

        private static readonly ConditionalWeakTable<Form, object> Faites = new();

        /// <summary>Facteur de l'échelle d'affichage du poste.</summary>
        public static readonly float Facteur = LitFacteur();

        private static float LitFacteur()
        {
            try
            {
                using var g = Graphics.FromHwnd(IntPtr.Zero);
                return g.DpiY / 96f;
            }
            catch { return 1f; }
        }

        /// <summary>Une dimension en pixels à 100 % mise à l'échelle du poste, arrondie au plus proche.</summary>
        public static int Px(int pixels100) => (int)Math.Round(pixels100 * Facteur);

        /// <summary>La hauteur d'un champ de saisie à l'échelle du poste.</summary>
        public static int HauteurChamp => (int)Math.Round(20f * Facteur) + 6;

        /// <summary>Met une fenêtre à l'échelle de son DPI, une seule fois.</summary>
        public static void Applique(Form f)
        {
            if (Faites.TryGetValue(f, out _)) return;
            Faites.Add(f, new object());
            float facteur = Ppp(f) / 96f;
            if (Math.Abs(facteur - 1f) < 0.01f) return;
            EnCours = true;
            try { f.Scale(new SizeF(facteur, facteur)); }
            finally { EnCours = false; }
            RattrapeArrondis(f, (int)Math.Ceiling(facteur));
        }

        /// <summary>Ramène dans leur parent les contrôles qui le dépassent de quelques pixels d'arrondi.</summary>
        private static void RattrapeArrondis(Control parent, int tolerance)
        {
            foreach (Control c in parent.Controls)
            {
                if (parent is not Form)
                {
                    int depasseX = c.Right - parent.ClientSize.Width;
                    int depasseY = c.Bottom - parent.ClientSize.Height;
                    if (depasseX > 0 && depasseX <= tolerance && c.Width > depasseX) c.Width -= depasseX;
                    if (depasseY > 0 && depasseY <= tolerance && c.Height > depasseY) c.Height -= depasseY;
                }
                RattrapeArrondis(c, tolerance);
            }
        }

        public static bool EstFaite(Form f) => f is not null && Faites.TryGetValue(f, out _);

        /// <summary>Le DPI de l'écran du contrôle : Control.DeviceDpi sous Windows ; Mono ne l'a pas, le DPI du poste.</summary>
        public static int Ppp(Control c) => Type.GetType("Mono.Runtime") == null ? PppWindows(c) : (int)Math.Round(96 * Facteur);

        [MethodImpl(MethodImplOptions.NoInlining)] private static int PppWindows(Control c) => c.DeviceDpi;
    }
}
