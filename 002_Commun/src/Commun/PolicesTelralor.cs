using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    // Police de l'écran, uniformisée : les libellés et les saisies d'une
    // fenêtre passent en Segoe UI 10, puis les libellés devenus trop étroits
    // sont élargis.
    public static class PolicesTelralor
    {
        public const float Taille = 10f;

        /// <summary>
        /// Weak keys, so a noted window or control can still be collected and its entry goes with
        /// it.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> _traites = new();
        /// <summary>
        /// One font per style is shared by every control set to it, so no control should dispose
        /// it.
        /// </summary>
        private static readonly Dictionary<FontStyle, Font> _polices = new();

        public static void Fenetre(Form f)
        {
            // Une fenêtre n'est traitée qu'une fois.
            if (_traites.TryGetValue(f, out _)) return;
            _traites.Add(f, null);
            // Fenetre notes f before Parcourt(f) runs, so the form is subscribed only here, once.
            f.ControlAdded += (s, e) => Parcourt(e.Control);     // la fenêtre est déjà notée : Parcourt ne l'abonne pas

            // Layout is held until every font has changed, instead of recomputing after each one.
            f.SuspendLayout();
            try { Parcourt(f); }
            finally { f.ResumeLayout(true); }

            // Une fois la police en place, on mesure les libellés champ par
            // champ pour leur donner la place qui leur manque.
            ControleTextes.Elargit(f);
            // Mesuré encore une fois la fenêtre affichée.
            f.Shown += (s, e) => f.BeginInvoke(new Action(() => ControleTextes.Elargit(f)));
            // Une fenêtre déjà ouverte ne rejoue plus de Shown : la mesurer
            // aussi tout de suite.
            if (f.Visible)
                f.BeginInvoke(new Action(() => ControleTextes.Elargit(f)));
        }

        private static void Parcourt(Control c)
        {
            // Le clavier tactile et la grille de résultats (Syncfusion) gardent
            // leur police.
            if (c is ClavierTactile || c is Syncfusion.WinForms.DataGrid.SfDataGrid) return;
            Applique(c);
            // Les champs qu'un écran ajoute plus tard reçoivent aussi la police.
            // Une seule fois par parent.
            if (!_traites.TryGetValue(c, out _)) {
                _traites.Add(c, null);
                c.ControlAdded += (s, e) => Parcourt(e.Control);
            }
            foreach (Control enfant in c.Controls) Parcourt(enfant);
        }

        private static void Applique(Control c)
        {
            var t = c.GetType();
            // The type must match exactly, so subclasses of these controls keep their font.
            if (t != typeof(Label) && t != typeof(TextBox) && t != typeof(CheckBox) &&
                t != typeof(RadioButton) && t != typeof(ComboBox) && t != typeof(MaskedTextBox) &&
                t != typeof(NumericUpDown)) return;
            var police = c.Font;
            if (police == null || police.Bold) return;       // le gras garde le sien
            // Only fonts near the target size are changed. Sizes below 8 pt or above 11.5 pt are
            // left alone.
            if (police.SizeInPoints < 8f || police.SizeInPoints > 11.5f) return;
            if (Math.Abs(police.SizeInPoints - Taille) < 0.01f) return;            // déjà fait
            if (c is Label && c.ForeColor.ToArgb() == Color.White.ToArgb()) return;   // texte blanc

            // La police d'origine d'un libellé est gardée avant l'agrandissement :
            // Elargit peut la lui rendre si le texte n'y tient plus.
            if (c is Label) { Origines.Remove(c); Origines.Add(c, police); }
            c.Font = Police(police.Style);
        }

        private static Font Police(FontStyle style)
        {
            // The lock keeps two callers from creating the same style twice.
            lock (_polices)
            {
                if (!_polices.TryGetValue(style, out var f))
                    _polices[style] = f = new Font("Segoe UI", Taille, style);
                return f;
            }
        }

        // La police de chaque libellé avant qu'Applique ne l'agrandisse.
        internal static readonly ConditionalWeakTable<Control, Font> Origines = new();
    }
}
