/*
 * Fits the text of labels, check boxes and radio buttons to their controls after a font change,
 * and in DEBUG builds logs the texts that still do not fit. Elargit walks a form's control tree,
 * skipping the Syncfusion grid and the touch keyboard along with their children. For each control
 * whose exact type is Label, CheckBox or RadioButton, it moves small icons past the end of the
 * text, then widens the control into free space or gives a label back the font stored in
 * PolicesTelralor.Origines. Verifie walks the same tree and appends to a text file only the lines
 * it has not written before. Both swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    public static class ControleTextes
    {
        /// <summary>
        /// Log file for Verifie. It uses a fixed folder when that folder exists, and otherwise sits
        /// next to the application's binaries.
        /// </summary>
        private static readonly string Fichier = Directory.Exists(@"C:\PROJETS_CLAUDE\SOFTYGESTPROJET")
            ? @"C:\PROJETS_CLAUDE\SOFTYGESTPROJET\controle_textes.txt"
            : Path.Combine(AppContext.BaseDirectory, "controle_textes.txt");

        /// <summary>
        /// Looked up once, when the class is first used. It stays null if Control has no matching
        /// method, and Affiche then falls back to Visible.
        /// </summary>
        private static readonly MethodInfo _getState = MethodeGetState();

        /// <summary>
        /// Every log line already known, whether read from the file or written since. It is loaded
        /// lazily by the first Verifie call and shared by all later calls.
        /// </summary>
        private static HashSet<string> _deja;

        /// <summary>
        /// Donne aux libellés, cases et boutons radio de la fenêtre la place que
        /// leur texte demande avec la nouvelle police.
        /// </summary>
        public static void Elargit(Form f)
        {
            try
            {
                ElargitDans(f);
            }
            catch { /* l'ajustement ne doit jamais gêner l'utilisateur */ }
        }

        private static void ElargitDans(Control parent)
        {
            foreach (Control enfant in parent.Controls)
            {
                // A skipped control is not entered either, so nothing inside the grid or the
                // keyboard is adjusted.
                if (enfant is Syncfusion.WinForms.DataGrid.SfDataGrid || enfant is ClavierTactile) continue;
                ElargitChamp(enfant);
                // Depth first: a container is adjusted before its own children are visited.
                ElargitDans(enfant);
            }
        }

        private static void ElargitChamp(Control c)
        {
            // Un libellé de taille fixe dont le texte ne tient plus en hauteur
            // retrouve sa police d'origine, si le texte y tenait.
            if (c is Label && PolicesTelralor.Origines.TryGetValue(c, out var origine) && !c.AutoSize && !string.IsNullOrWhiteSpace(c.Text))
            {
                // The width is kept at 1 or more so the measurement never gets a zero or negative
                // wrapping width.
                int largeur = Math.Max(1, c.Width - c.Padding.Horizontal);
                // The +1 tolerates a one-pixel rounding difference between the measured height and
                // the room available.
                int hauteur = c.Height - c.Padding.Vertical + 1;
                var drapeaux = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
                var mesure = TextRenderer.MeasureText(c.Text, c.Font, new Size(largeur, int.MaxValue), drapeaux);
                if (mesure.Height > hauteur)
                {
                    // The label keeps the enlarged font unless the wrapped text fits in the
                    // original one. When it does not fit, the code goes on to the widening logic
                    // below.
                    mesure = TextRenderer.MeasureText(c.Text, origine, new Size(largeur, int.MaxValue), drapeaux);
                    if (mesure.Height <= hauteur)
                    {
                        c.Font = origine;
                        return;
                    }
                }
            }

            var t = c.GetType();
            // Exact type test, so subclasses of these three controls are left untouched.
            if (t != typeof(Label) && t != typeof(CheckBox) && t != typeof(RadioButton)) return;
            if (c.Parent == null || c.Width <= 0 || c.Height <= 0) return;
            var texte = c.Text;
            if (string.IsNullOrWhiteSpace(texte) || texte.Contains('\n')) return;

            // Room taken by the box of a check box or radio button: 17 px scaled by
            // EchelleEcran.Ppp(c)/96. For example, a value of 192 gives 34 px; a label gets 0.
            int glyphe = (c is Label ? 0 : (int)Math.Round(17 * EchelleEcran.Ppp(c) / 96f));
            var uneLigne = TextRenderer.MeasureText(texte, c.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
            // Icons are moved even for AutoSize controls, which return on the next line without
            // any resizing.
            DecaleIcones(c, glyphe, uneLigne);
            if (c.AutoSize) return;

            int largeurDispo = c.Width - glyphe - c.Padding.Horizontal;     // largeur de texte disponible
            if (uneLigne.Width <= largeurDispo) return;
            // The text is skipped when a single line is already taller than the control, since
            // widening would not help.
            if (uneLigne.Height > c.Height - c.Padding.Vertical + 1) return;

            // Example: text 130 px wide with 120 px available gives manque = 130 − 120 + 2 = 12 px
            // to add.
            int manque = uneLigne.Width - largeurDispo + 2;
            // Un libellé aligné à droite s'élargit vers la gauche.
            bool versGauche = c is Label lb && (lb.TextAlign == ContentAlignment.TopRight
                || lb.TextAlign == ContentAlignment.MiddleRight || lb.TextAlign == ContentAlignment.BottomRight);
            var zone = versGauche
                ? new Rectangle(c.Left - manque, c.Top, manque, c.Height)
                : new Rectangle(c.Right, c.Top, manque, c.Height);

            // Widening is attempted only for a gap of 60 px or less that stays inside the parent's
            // client area. It also needs the strip to overlap no displayed sibling.
            bool libre = manque <= 60 && zone.Left >= 0 && zone.Right <= c.Parent.ClientSize.Width;
            if (libre)
                foreach (Control voisin in c.Parent.Controls)
                    if (voisin != c && Affiche(voisin) && voisin.Bounds.IntersectsWith(zone))
                    {
                        libre = false;
                        break;
                    }

            if (libre)
            {
                // Growing to the left moves Left and adds to Width, so the right edge stays fixed.
                if (versGauche)
                    c.SetBounds(c.Left - manque, c.Top, c.Width + manque, c.Height);
                else
                    c.Width += manque;
                return;
            }

            // Pas de place à côté : le libellé retrouve sa police d'origine si
            // le texte y tient dans sa largeur.
            if (c is Label && PolicesTelralor.Origines.TryGetValue(c, out var origine2))
            {
                // Measured on one line, because this path only runs for text without a newline.
                var mesure2 = TextRenderer.MeasureText(texte, origine2, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
                if (mesure2.Width <= largeurDispo)
                    c.Font = origine2;
            }
        }

        /// <summary>
        /// Finds the first non-public instance Control.GetState that takes one enum argument and
        /// returns bool. It returns null if no such method exists or reflection throws.
        /// </summary>
        private static MethodInfo MethodeGetState()
        {
            try
            {
                return typeof(Control).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "GetState" && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType.IsEnum && m.ReturnType == typeof(bool));
            }
            catch
            {
                return null;
            }
        }

        // Visibilité propre du contrôle, même quand sa fenêtre n'est pas encore
        // affichée ; à défaut, Visible.
        private static bool Affiche(Control v)
        {
            try
            {
                if (_getState != null)
                {
                    var type = _getState.GetParameters()[0].ParameterType;
                    // The integer 2 is converted to the parameter's enum type before the call. If
                    // the invocation fails, Visible is used instead.
                    return (bool)_getState.Invoke(v, new object[] { Enum.ToObject(type, 2) });
                }
            }
            catch { }
            return v.Visible;
        }

        // Les petites icônes posées juste après le texte d'un libellé aligné à
        // gauche sont décalées au-delà de la fin du texte, si la place est libre.
        private static void DecaleIcones(Control c, int glyphe, Size uneLigne)
        {
            if (c.Parent == null) return;
            // Check boxes and radio buttons are not Labels, so they always pass this alignment
            // test.
            if (c is Label lb && lb.TextAlign != ContentAlignment.TopLeft
                && lb.TextAlign != ContentAlignment.MiddleLeft && lb.TextAlign != ContentAlignment.BottomLeft) return;

            int finTexte = c.Left + c.Padding.Left + glyphe + uneLigne.Width;
            foreach (Control icone in c.Parent.Controls)
            {
                // Only displayed siblings at most 40 px in both width and height count as icons.
                if (icone == c || !Affiche(icone) || icone.Width > 40 || icone.Height > 40) continue;
                if (!(icone is PictureBox || icone is ButtonBase) || icone is CheckBox || icone is RadioButton) continue;
                // The icon must start inside the text span, past the box, and before finTexte + 4.
                // It must also overlap the control vertically.
                if (icone.Left <= c.Left + glyphe || icone.Left >= finTexte + 4
                    || icone.Bottom <= c.Top || icone.Top >= c.Bottom) continue;

                // Target position: 4 px after the end of the text, keeping the icon's top and
                // size.
                var cible = new Rectangle(finTexte + 4, icone.Top, icone.Width, icone.Height);
                if (cible.Right > c.Parent.ClientSize.Width) continue;

                bool libre = true;
                foreach (Control autre in c.Parent.Controls)
                    if (autre != icone && autre != c && Affiche(autre) && autre.Bounds.IntersectsWith(cible))
                    {
                        libre = false;
                        break;
                    }
                if (libre)
                    icone.Left = cible.Left;
            }
        }

        /// <summary>
        /// Calls to this method are compiled only where the caller defines DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Verifie(Form f)
        {
            try
            {
                // Les constats déjà consignés sont relus au premier passage.
                if (_deja == null)
                {
                    _deja = new HashSet<string>();
                    if (File.Exists(Fichier))
                        foreach (var ligne in File.ReadAllLines(Fichier)) _deja.Add(ligne);
                }

                var lignes = new List<string>();
                Parcourt(f, f, lignes);

                // Déjà consigné : pas réécrit.
                var neuves = lignes.Where(l => _deja.Add(l)).ToList();
                if (neuves.Count > 0)
                    File.AppendAllLines(Fichier, neuves);
            }
            catch { /* le contrôle ne doit jamais gêner l'utilisateur */ }
        }

        private static void Parcourt(Form f, Control c, List<string> lignes)
        {
            foreach (Control enfant in c.Controls)
            {
                // Le clavier tactile et la grille Syncfusion ne sont pas contrôlés.
                if (enfant is ClavierTactile || enfant is Syncfusion.WinForms.DataGrid.SfDataGrid) continue;
                Controle(f, enfant, lignes);
                Parcourt(f, enfant, lignes);
            }
        }

        private static void Controle(Form f, Control c, List<string> lignes)
        {
            var t = c.GetType();
            // Same exact-type filter as ElargitChamp, so this check covers the controls that
            // Elargit adjusts.
            if (t != typeof(Label) && t != typeof(CheckBox) && t != typeof(RadioButton)) return;
            var texte = c.Text;
            if (string.IsNullOrWhiteSpace(texte) || c.Width <= 0 || c.Height <= 0) return;

            // CheckBox et RadioButton réservent la place de leur case avant le texte.
            int glyphe = (c is Label ? 0 : (int)Math.Round(17 * EchelleEcran.Ppp(c) / 96f));
            int largeurDispo = c.Width - glyphe - c.Padding.Horizontal;     // largeur de texte disponible
            // A control too narrow to hold any text after the box and padding is not reported.
            if (largeurDispo <= 0) return;

            var drapeau = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            var uneLigne = TextRenderer.MeasureText(texte, c.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
            var enLignes = TextRenderer.MeasureText(texte, c.Font, new Size(largeurDispo, int.MaxValue), drapeau);

            string fenetre = f.GetType().Name + " (" + f.Text + ")";
            string nom = string.IsNullOrEmpty(c.Name) ? "(sans nom)" : c.Name;
            string apercu = texte.Replace("\r", " ").Replace("\n", " ");
            if (apercu.Length > 60) apercu = apercu.Substring(0, 60) + "...";

            // Le texte ne tient pas dans sa hauteur : il est coupé.
            var hauteur = c.Height - c.Padding.Vertical;
            // The +1 matches the tolerance in ElargitChamp. The width reported is the one-line
            // width plus the box.
            if (enLignes.Height > hauteur + 1)
                lignes.Add($"{fenetre} | {nom} | « {apercu} » | texte coupé : il faut {uneLigne.Width + glyphe} px de large (le champ en fait {c.Width})");

            // La zone réellement occupée par le texte, comparée aux voisins.
            int largeurTexte = Math.Min(c.Width, glyphe + Math.Min(uneLigne.Width, largeurDispo));
            var zoneTexte = new Rectangle(c.Left, c.Top, largeurTexte, c.Height);
            if (c.Parent == null) return;

            foreach (Control voisin in c.Parent.Controls)
            {
                // Uses Visible rather than Affiche, so a sibling on a form that is not yet shown
                // can be skipped here.
                if (voisin == c || !voisin.Visible || voisin.Width <= 0) continue;
                string nomVoisin = string.IsNullOrEmpty(voisin.Name) ? voisin.GetType().Name : voisin.Name;

                // A partial overlap, where neither control contains the other, is reported as the
                // text passing under the neighbour. The continue stops a second report for the
                // same pair.
                if (voisin.Bounds.IntersectsWith(zoneTexte) && !c.Bounds.Contains(voisin.Bounds) && !voisin.Bounds.Contains(c.Bounds))
                {
                    lignes.Add($"{fenetre} | {nom} | « {apercu} » | le texte passe sous {nomVoisin}");
                    continue;
                }
                // A neighbour lying wholly inside the control and reached by the text is reported
                // as covered by it. A control wholly inside the neighbour, such as a panel behind
                // it, is not reported.
                if (voisin.Bounds.IntersectsWith(zoneTexte) && c.Bounds.Contains(voisin.Bounds))
                    lignes.Add($"{fenetre} | {nom} | « {apercu} » | le texte recouvre {nomVoisin}");
            }
        }
    }
}
