/*
 * Implements an on-screen AZERTY keyboard for touch screens as a WinForms control whose buttons
 * are built from a static table of tuples (name, position, size, note, label). The constructor
 * flag picks either the full layout or the short one, which has no numeric pad and no arrow keys.
 * A single click handler splits each button's note on the separator; the first part picks the
 * action: insert text, erase, send an arrow or Enter key, or toggle capitals. Text and keys go to
 * ChampDestination, which the host must assign; while it is null, every action except the capitals
 * toggle does nothing. In the short layout, keys are moved and widened on every resize from their
 * original bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun
{
    /// <summary>Clavier virtuel AZERTY pour écran tactile, minuscules + majuscules. Chaque touche porte une note
    /// (CHAR, BACKSPACE, KEYDOWN, CAPSLOCK, RETURN) qui décide de son action sur le champ de destination.</summary>
    public class ClavierTactile : UserControl
    {
        // format des cellules: {nomControle, x, y, largeur, hauteur, note, libelle}
        private static readonly (string nom, int x, int y, int w, int h, string note, string txt)[] Touches =
        {
            // rangée chiffres
            ("BOUTON1_36", 4, 6, 52, 52, "CHAR[LIB]&[LIB]&", "&"), ("BOUTON1_38", 59, 6, 52, 52, "CHAR[LIB]\"[LIB]#", "#\n\""),
            ("BOUTON1_39", 114, 6, 52, 52, "CHAR[LIB]'[LIB]{", "{\n'"), ("BOUTON1_40", 169, 6, 52, 52, "CHAR[LIB]([LIB][", "[\n("),
            ("BOUTON1_41", 224, 6, 52, 52, "CHAR[LIB]-[LIB]|", "|\n-"), ("BOUTON1_43", 279, 6, 52, 52, "CHAR[LIB]_[LIB]\\", "\\\n_"),
            ("BOUTON1_46", 334, 6, 52, 52, "CHAR[LIB])[LIB]]", "]\n)"), ("BOUTON1_93", 389, 6, 52, 52, "CHAR[LIB]=[LIB]+", "+\n="),
            ("BOUTON1_94", 444, 6, 52, 52, "CHAR[LIB]°[LIB]}", "}\n°"), ("BOUTON1_35", 499, 6, 52, 52, "CHAR[LIB]€[LIB]@", "@\n€"),
            // rangée azerty
            ("BOUTON1", 4, 61, 52, 52, "CHAR[LIB]a[LIB]A", "A"), ("BOUTON1_1", 59, 61, 52, 52, "CHAR[LIB]z[LIB]Z", "Z"),
            ("BOUTON1_2", 114, 61, 52, 52, "CHAR[LIB]e[LIB]E", "E"), ("BOUTON1_3", 169, 61, 52, 52, "CHAR[LIB]r[LIB]R", "R"),
            ("BOUTON1_4", 224, 61, 52, 52, "CHAR[LIB]t[LIB]T", "T"), ("BOUTON1_5", 279, 61, 52, 52, "CHAR[LIB]y[LIB]Y", "Y"),
            ("BOUTON1_6", 334, 61, 52, 52, "CHAR[LIB]u[LIB]U", "U"), ("BOUTON1_7", 389, 61, 52, 52, "CHAR[LIB]i[LIB]I", "I"),
            ("BOUTON1_8", 444, 61, 52, 52, "CHAR[LIB]o[LIB]O", "O"), ("BOUTON1_9", 499, 61, 52, 52, "CHAR[LIB]p[LIB]P", "P"),
            ("BOUTON1_10", 554, 61, 52, 52, "CHAR[LIB]^[LIB]¨", "¨\n^"), ("BOUTON1_91", 609, 61, 107, 52, "BACKSPACE", "DEL"),
            ("BOUTON1_101", 719, 61, 75, 217, "RETURN", "ENTREE"), // entrée sur 4 rangées
            // pavé numérique
            ("BOUTON1_66", 797, 61, 52, 52, "CHAR[LIB]7[LIB]7", "7"), ("BOUTON1_67", 852, 61, 52, 52, "CHAR[LIB]8[LIB]8", "8"),
            ("BOUTON1_68", 907, 61, 52, 52, "CHAR[LIB]9[LIB]9", "9"), ("BOUTON1_64", 962, 61, 52, 52, "CHAR[LIB]/[LIB]/", "/"),
            ("BOUTON1_12", 4, 116, 52, 52, "CHAR[LIB]q[LIB]Q", "Q"), ("BOUTON1_13", 59, 116, 52, 52, "CHAR[LIB]s[LIB]S", "S"),
            ("BOUTON1_14", 114, 116, 52, 52, "CHAR[LIB]d[LIB]D", "D"), ("BOUTON1_15", 169, 116, 52, 52, "CHAR[LIB]f[LIB]F", "F"),
            ("BOUTON1_16", 224, 116, 52, 52, "CHAR[LIB]g[LIB]G", "G"), ("BOUTON1_17", 279, 116, 52, 52, "CHAR[LIB]h[LIB]H", "H"),
            ("BOUTON1_18", 334, 116, 52, 52, "CHAR[LIB]j[LIB]J", "J"), ("BOUTON1_19", 389, 116, 52, 52, "CHAR[LIB]k[LIB]K", "K"),
            ("BOUTON1_20", 444, 116, 52, 52, "CHAR[LIB]l[LIB]L", "L"), ("BOUTON1_21", 499, 116, 52, 52, "CHAR[LIB]m[LIB]M", "M"),
            ("BOUTON1_22", 554, 116, 52, 52, "CHAR[LIB]ù[LIB]%", "%\nù"), ("BOUTON1_23", 609, 116, 52, 52, "CHAR[LIB]*[LIB]µ", "µ\n*"),
            ("BOUTON1_11", 664, 116, 52, 52, "CHAR[LIB]$[LIB]£[LIB]¤", "£\n$"),
            ("BOUTON1_69", 797, 116, 52, 52, "CHAR[LIB]4[LIB]4", "4"), ("BOUTON1_70", 852, 116, 52, 52, "CHAR[LIB]5[LIB]5", "5"),
            ("BOUTON1_71", 907, 116, 52, 52, "CHAR[LIB]6[LIB]6", "6"), ("BOUTON1_65", 962, 116, 52, 52, "CHAR[LIB]*[LIB]*", "*"),
            // wxcvbn + MAJ
            ("BOUTON1_24", 4, 171, 52, 52, "CHAR[LIB]<[LIB]>", ">\n<"),
            ("BOUTON1_25", 59, 171, 52, 52, "CHAR[LIB]w[LIB]W", "W"), ("BOUTON1_26", 114, 171, 52, 52, "CHAR[LIB]x[LIB]X", "X"),
            ("BOUTON1_27", 169, 171, 52, 52, "CHAR[LIB]c[LIB]C", "C"), ("BOUTON1_28", 224, 171, 52, 52, "CHAR[LIB]v[LIB]V", "V"),
            ("BOUTON1_29", 279, 171, 52, 52, "CHAR[LIB]b[LIB]B", "B"), ("BOUTON1_30", 334, 171, 52, 52, "CHAR[LIB]n[LIB]N", "N"),
            ("BOUTON1_31", 389, 171, 52, 52, "CHAR[LIB],[LIB]?", "?\n,"), ("BOUTON1_32", 444, 171, 52, 52, "CHAR[LIB];[LIB].", ".\n;"),
            ("BOUTON1_33", 499, 171, 52, 52, "CHAR[LIB]:[LIB]/", "/\n:"), ("BOUTON1_34", 554, 171, 52, 52, "CHAR[LIB]![LIB]§", "§\n!"),
            ("BOUTON1_99", 609, 171, 110, 52, "CAPSLOCK", "MAJ"),
            ("BOUTON1_72", 797, 171, 52, 52, "CHAR[LIB]1[LIB]1", "1"), ("BOUTON1_104", 852, 171, 52, 52, "CHAR[LIB]2[LIB]2", "2"),
            ("BOUTON1_74", 907, 171, 52, 52, "CHAR[LIB]3[LIB]3", "3"), ("BOUTON1_96", 962, 171, 52, 52, "CHAR[LIB]-[LIB]-", "-"),
            // barre espace + flèches + bas
            ("BOUTON1_102", 4, 226, 492, 52, "CHAR[LIB] [LIB] [LIB]", "ESPACE"),
            ("BOUTON1_90", 499, 226, 52, 52, "KEYDOWN[LIB]VK_UP=0x26", "HAUT"), ("BOUTON1_76", 554, 226, 52, 52, "KEYDOWN[LIB]VK_DOWN=0x28", "BAS"),
            ("BOUTON1_75", 609, 226, 52, 52, "KEYDOWN[LIB]VK_LEFT=0x25", "GAUCHE"), ("BOUTON1_77", 664, 226, 52, 52, "KEYDOWN[LIB]VK_RIGHT=0x27", "DROITE"),
            ("BOUTON1_73", 797, 226, 52, 52, "CHAR[LIB]0[LIB]0", "0"), ("BOUTON1_103", 852, 226, 52, 52, "CHAR[LIB].", "."),
            ("BOUTON1_97", 907, 226, 52, 52, "CHAR[LIB]+[LIB]+", "+"), ("BOUTON1_98", 962, 226, 52, 52, "RETURN", "ENT"),
        };

        /// <summary>
        /// The tables write this separator literally inside every note, so its value must stay
        /// equal to the text used there, or Split in Touche_Click finds no parts.
        /// </summary>
        private const string LIB = "[LIB]"; // séparateur des parties de la note

        /// <summary>Clavier complet; la variante courte (chiffres et lettres, sans pavé numérique ni flèches) s'obtient avec court = true.</summary>
        public ClavierTactile() : this(false) { }

        /// <summary>
        /// Builds every key in one pass; _ancres and _cadreMaj come from field initializers, so
        /// they already exist when the body starts filling them.
        /// </summary>
        public ClavierTactile(bool court)
        {
            // Assigning Size below raises OnResize, which calls AncreTouches, so _court must be
            // set first; the anchor list is still empty at that point, so no key moves yet.
            _court = court;
            var d = court ? TouchesCourt : Touches;
            // The short width of 604 is the same reference width that AncreTouches subtracts, so
            // the short keys start with zero offset.
            Size = court ? new Size(604, 275) : new Size(1020, 286);
            BackColor = Theme.FondClavier;
            DoubleBuffered = true;

            // Placed at x 554, just past the end of the full digit row (499 + 52 = 551), filling
            // the rest of that row.
            var etiquette = new Label { Text = "CLAVIER VIRTUEL POUR ECRAN TACTILE", Location = new Point(554, 6), Size = new Size(460, 52),
                BackColor = Theme.FondTouche, ForeColor = Theme.TexteTouche, Font = Theme.PoliceTouche, TextAlign = ContentAlignment.TopCenter, Padding = new Padding(0, 6, 0, 0) };
            // Sits inside the title label's area; it is added to Controls before the title so that
            // it stays in front of it in the z-order.
            var consigne = new Label { Text = "Si un clavier est connecté à ce PC, mettez-le en minuscule",
                Location = new Point(557, 35), Size = new Size(451, 20), BackColor = Theme.FondTouche, ForeColor = Theme.TexteTouche,
                Font = new Font("Segoe UI", 8f), TextAlign = ContentAlignment.TopCenter };
            // The short layout shows neither label.
            if (!court) { Controls.Add(consigne); Controls.Add(etiquette); }

            foreach (var (nom, x, y, w, h, note, txt) in d)
            {
                // UseMnemonic is off so that "&" appears as a literal character and not as an
                // access-key marker; a label containing "\n" shows the shifted character on top
                // and the plain one below.
                var t = new ToucheClavier { Name = nom, Note = note, Text = txt, Location = new Point(x, y), Size = new Size(w, h),
                    FlatStyle = FlatStyle.Flat, BackColor = Theme.FondTouche, ForeColor = Theme.TexteTouche, Font = Theme.PoliceTouche, UseMnemonic = false };
                t.FlatAppearance.BorderColor = Color.FromArgb(226, 226, 226);
                t.FlatAppearance.MouseDownBackColor = Theme.Bordure;
                // The test is on the label text, not on the note, so it only affects the two keys
                // labelled GAUCHE and DROITE.
                if (txt == "GAUCHE" || txt == "DROITE") // libellé peint en police plus fine
                {
                    // Copied into a local so that the Paint lambda keeps the label after the
                    // button's Text is cleared.
                    string libelle = txt;
                    Font police = new Font("Segoe UI", 7.5f);
                    // Each of these keys owns its own font, and the font is released when that
                    // button is disposed.
                    t.Disposed += (_, _) => police.Dispose();
                    // With Text empty the button draws no label of its own, and the Paint handler
                    // draws the label in the smaller font.
                    t.Text = "";
                    t.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, libelle, police, ((Control)s).ClientRectangle, Theme.TexteTouche, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoClipping);
                }
                // Only the tall Enter key of the full layout matches; the keypad key also has the
                // note RETURN but its label is ENT, and the short layout has no RETURN key.
                if (note == "RETURN" && txt == "ENTREE") // touche validation en bordeaux
                {
                    t.BackColor = Theme.Bordeaux;
                    t.ForeColor = Color.White;
                    t.FlatAppearance.BorderColor = Theme.Bordeaux;
                    t.FlatAppearance.MouseDownBackColor = Color.FromArgb(140, 23, 47);
                }
                // Every key shares the same handler, which reads the note of the sender.
                t.Click += Touche_Click;
                Controls.Add(t);
                // Records the bounds taken from the table before any resize, so AncreTouches
                // always works from the original layout and not from bounds it moved earlier.
                if (court && AncrageCourt.TryGetValue(nom, out var a)) _ancres.Add((t, t.Bounds, a.gauche, a.droite));
            }

            // cadre bordeaux derrière la touche MAJ, visible quand la majuscule est active
            _cadreMaj.Location = court ? new Point(492, 218) : new Point(607, 169); _cadreMaj.Size = court ? new Size(110, 55) : new Size(114, 56);
            // The panel is 2 pixels larger than the MAJ key on each side (for example, full
            // layout: key 609,171 with size 110x52, panel 607,169 with size 114x56), so only a
            // border frame shows.
            _cadreMaj.BackColor = Theme.Bordeaux;
            _cadreMaj.Visible = false;
            Controls.Add(_cadreMaj);
            // Sent behind the keys so the MAJ button covers its middle.
            _cadreMaj.SendToBack();
            // Uses the same ratios as MAJ (820, 180) so the frame moves and widens together with
            // the key.
            if (court) _ancres.Add((_cadreMaj, _cadreMaj.Bounds, AncrageCourt["IMG_CAPS"].gauche, AncrageCourt["IMG_CAPS"].droite));
            // Applied once here because the Size set earlier ran before the list was filled.
            AncreTouches();
        }

        /// <summary>
        /// Lays the keys out again each time the control changes size.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); AncreTouches(); }

        /// <summary>En mode court, chaque touche est décalée et élargie selon l'écart de largeur avec la disposition d'origine (604),
        /// proportionnellement à ses ratios d'ancrage en millièmes.</summary>
        private void AncreTouches()
        {
            // The full layout keeps its fixed positions.
            if (!_court || _ancres == null) return;
            // Example: Width 804 gives decalage 200; Width 504 gives -100, which shrinks the keys.
            int decalage = Width - 604;
            SuspendLayout();
            foreach (var (c, b, gauche, droite) in _ancres)
                c.SetBounds(b.X + decalage * gauche / 1000, b.Y, Math.Max(10, b.Width + decalage * droite / 1000), b.Height);
            // Passing false resumes layout without forcing an immediate layout pass; the bounds
            // were already set directly.
            ResumeLayout(false);
        }

        /// <summary>Champ de saisie cible des touches.</summary>
        public TextBoxBase ChampDestination;

        /// <summary>
        /// Toggled only by CapsLock; when set, EnvoiTexte uses the third part of a note instead of
        /// the second.
        /// </summary>
        private bool _majuscule;
        private readonly Panel _cadreMaj = new Panel();
        /// <summary>
        /// Each entry holds a control, its original bounds, and its share of the extra width in
        /// thousandths for X (gauche) and for width (droite).
        /// </summary>
        private readonly List<(Control c, Rectangle b, int gauche, int droite)> _ancres = new List<(Control, Rectangle, int, int)>();
        private readonly bool _court;

        /// <summary>
        /// In each row, nine keys take 90 thousandths of the width and the first takes 100, so the
        /// last key starts at 910 and ends at 1000, and the row fills the full added width. On the
        /// bottom row: space 640, DEL 640 + 180, MAJ 820 + 180.
        /// </summary>
        private static readonly Dictionary<string, (int gauche, int droite)> AncrageCourt = new Dictionary<string, (int, int)>
        {
            {"BOUTON1_73",(0,100)}, {"BOUTON1_72",(100,90)}, {"BOUTON1_104",(190,90)}, {"BOUTON1_74",(280,90)}, {"BOUTON1_69",(370,90)},
            {"BOUTON1_70",(460,90)}, {"BOUTON1_71",(550,90)}, {"BOUTON1_66",(640,90)}, {"BOUTON1_67",(730,90)}, {"BOUTON1_68",(820,90)},
            {"BOUTON1_23",(910,90)},
            {"BOUTON1",(0,100)}, {"BOUTON1_1",(100,90)}, {"BOUTON1_2",(190,90)}, {"BOUTON1_3",(280,90)}, {"BOUTON1_4",(370,90)},
            {"BOUTON1_5",(460,90)}, {"BOUTON1_6",(550,90)}, {"BOUTON1_7",(640,90)}, {"BOUTON1_8",(730,90)}, {"BOUTON1_9",(820,90)}, {"BOUTON1_10",(910,90)},
            {"BOUTON1_12",(0,100)}, {"BOUTON1_13",(100,90)}, {"BOUTON1_14",(190,90)}, {"BOUTON1_15",(280,90)}, {"BOUTON1_16",(370,90)},
            {"BOUTON1_17",(460,90)}, {"BOUTON1_18",(550,90)}, {"BOUTON1_19",(640,90)}, {"BOUTON1_20",(730,90)}, {"BOUTON1_21",(820,90)}, {"BOUTON1_22",(910,90)},
            {"BOUTON1_24",(0,100)}, {"BOUTON1_25",(100,90)}, {"BOUTON1_26",(190,90)}, {"BOUTON1_27",(280,90)}, {"BOUTON1_28",(370,90)},
            {"BOUTON1_29",(460,90)}, {"BOUTON1_30",(550,90)}, {"BOUTON1_31",(640,90)}, {"BOUTON1_32",(730,90)}, {"BOUTON1_33",(820,90)}, {"BOUTON1_34",(910,90)},
            {"BOUTON1_102",(0,640)}, {"BOUTON1_91",(640,180)}, {"BOUTON1_99",(820,180)}, {"IMG_CAPS",(820,180)}
        };

        /// <summary>
        /// Reuses the full layout's key names so that these keys match the entries of AncrageCourt;
        /// no RETURN or arrow keys are present.
        /// </summary>
        private static readonly (string nom, int x, int y, int w, int h, string note, string txt)[] TouchesCourt =
        {
            ("BOUTON1_73", 4, 4, 52, 52, "CHAR[LIB]0[LIB]0", "0"), ("BOUTON1_72", 59, 4, 52, 52, "CHAR[LIB]1[LIB]1", "1"),
            ("BOUTON1_104", 113, 4, 52, 52, "CHAR[LIB]2[LIB]2", "2"), ("BOUTON1_74", 168, 4, 52, 52, "CHAR[LIB]3[LIB]3", "3"),
            ("BOUTON1_69", 222, 4, 52, 52, "CHAR[LIB]4[LIB]4", "4"), ("BOUTON1_70", 277, 4, 52, 52, "CHAR[LIB]5[LIB]5", "5"),
            ("BOUTON1_71", 331, 4, 52, 52, "CHAR[LIB]6[LIB]6", "6"), ("BOUTON1_66", 385, 4, 52, 52, "CHAR[LIB]7[LIB]7", "7"),
            ("BOUTON1_67", 439, 4, 52, 52, "CHAR[LIB]8[LIB]8", "8"), ("BOUTON1_68", 494, 4, 52, 52, "CHAR[LIB]9[LIB]9", "9"),
            ("BOUTON1_23", 548, 4, 52, 52, "CHAR[LIB]*[LIB]µ", "µ\n*"),
            ("BOUTON1", 4, 58, 52, 52, "CHAR[LIB]a[LIB]A", "A"), ("BOUTON1_1", 59, 58, 52, 52, "CHAR[LIB]z[LIB]Z", "Z"),
            ("BOUTON1_2", 113, 58, 52, 52, "CHAR[LIB]e[LIB]E", "E"), ("BOUTON1_3", 168, 58, 52, 52, "CHAR[LIB]r[LIB]R", "R"),
            ("BOUTON1_4", 222, 58, 52, 52, "CHAR[LIB]t[LIB]T", "T"), ("BOUTON1_5", 277, 58, 52, 52, "CHAR[LIB]y[LIB]Y", "Y"),
            ("BOUTON1_6", 331, 58, 52, 52, "CHAR[LIB]u[LIB]U", "U"), ("BOUTON1_7", 385, 58, 52, 52, "CHAR[LIB]i[LIB]I", "I"),
            ("BOUTON1_8", 439, 58, 52, 52, "CHAR[LIB]o[LIB]O", "O"), ("BOUTON1_9", 494, 58, 52, 52, "CHAR[LIB]p[LIB]P", "P"),
            ("BOUTON1_10", 548, 58, 52, 52, "CHAR[LIB]^[LIB]¨", "¨\n^"),
            ("BOUTON1_12", 4, 112, 52, 52, "CHAR[LIB]q[LIB]Q", "Q"), ("BOUTON1_13", 59, 112, 52, 52, "CHAR[LIB]s[LIB]S", "S"),
            ("BOUTON1_14", 113, 112, 52, 52, "CHAR[LIB]d[LIB]D", "D"), ("BOUTON1_15", 168, 112, 52, 52, "CHAR[LIB]f[LIB]F", "F"),
            ("BOUTON1_16", 222, 112, 52, 52, "CHAR[LIB]g[LIB]G", "G"), ("BOUTON1_17", 277, 112, 52, 52, "CHAR[LIB]h[LIB]H", "H"),
            ("BOUTON1_18", 331, 112, 52, 52, "CHAR[LIB]j[LIB]J", "J"), ("BOUTON1_19", 385, 112, 52, 52, "CHAR[LIB]k[LIB]K", "K"),
            ("BOUTON1_20", 439, 112, 52, 52, "CHAR[LIB]l[LIB]L", "L"), ("BOUTON1_21", 494, 112, 52, 52, "CHAR[LIB]m[LIB]M", "M"),
            ("BOUTON1_22", 548, 112, 52, 52, "CHAR[LIB]ù[LIB]%", "%\nù"),
            ("BOUTON1_24", 4, 166, 52, 52, "CHAR[LIB]<[LIB]>", ">\n<"),
            ("BOUTON1_25", 59, 166, 52, 52, "CHAR[LIB]w[LIB]W", "W"), ("BOUTON1_26", 113, 166, 52, 52, "CHAR[LIB]x[LIB]X", "X"),
            ("BOUTON1_27", 168, 166, 52, 52, "CHAR[LIB]c[LIB]C", "C"), ("BOUTON1_28", 222, 166, 52, 52, "CHAR[LIB]v[LIB]V", "V"),
            ("BOUTON1_29", 277, 166, 52, 52, "CHAR[LIB]b[LIB]B", "B"), ("BOUTON1_30", 331, 166, 52, 52, "CHAR[LIB]n[LIB]N", "N"),
            ("BOUTON1_31", 385, 166, 52, 52, "CHAR[LIB],[LIB]?", "?\n,"), ("BOUTON1_32", 439, 166, 52, 52, "CHAR[LIB];[LIB].", ".\n;"),
            ("BOUTON1_33", 494, 166, 52, 52, "CHAR[LIB]:[LIB]/", "/\n:"), ("BOUTON1_34", 548, 166, 52, 52, "CHAR[LIB]![LIB]§", "§\n!"),
            ("BOUTON1_102", 4, 220, 379, 51, "CHAR[LIB] [LIB] [LIB]", "ESPACE"),
            ("BOUTON1_91", 385, 220, 106, 51, "BACKSPACE", "DEL"), ("BOUTON1_99", 494, 220, 106, 51, "CAPSLOCK", "MAJ")
        };

        private void Touche_Click(object sender, EventArgs e)
        {
            // None keeps empty parts: "CHAR[LIB]a[LIB]A" gives CHAR, a, A; the space note gives
            // CHAR, " ", " ", "" (four parts); "BACKSPACE" gives a single part.
            var parties = ((ToucheClavier)sender).Note.Split(new[] { LIB }, StringSplitOptions.None);
            // A first part that matches none of these cases is ignored.
            switch (parties[0])
            {
                case "CHAR": EnvoiTexte(parties); break;
                case "BACKSPACE": RetourArriere(); break;
                // For "KEYDOWN[LIB]VK_UP=0x26" this passes "VK_UP=0x26".
                case "KEYDOWN": EnvoiKey(parties.Length > 1 ? parties[1] : ""); break;
                case "CAPSLOCK": CapsLock(); break;
                // {ENTER} is the SendKeys code for the Enter key.
                case "RETURN": EnvoieTouche("{ENTER}"); break; // touche Entrée
            }
        }

        private void EnvoiTexte(string[] parties)
        {
            if (ChampDestination == null) return;
            // en minuscule, les chiffres 1 à 8 ne sont saisis que si VERR NUM est actif
            string texte;
            // In capitals, a note with only two parts falls back to its second one; for example,
            // the keypad key "CHAR[LIB]." inserts "." in both modes.
            if (_majuscule) texte = parties.Length > 2 ? parties[2] : parties.Length > 1 ? parties[1] : "";
            else { texte = parties.Length > 1 ? parties[1] : ""; if (int.TryParse(texte, out int n) && n > 0 && n < 9 && !Outils.VerrNumActif()) return; }
            if (texte == "") return;
            // The selection will be replaced, so the resulting length is the current length minus
            // the selection plus the new text. Example: MaxLength 10, 10 characters with 2
            // selected, insert "a": 10 - 2 + 1 = 9, so the text is accepted. A key that would
            // exceed the limit is dropped whole.
            if (ChampDestination.MaxLength > 0 && ChampDestination.TextLength - ChampDestination.SelectionLength + texte.Length > ChampDestination.MaxLength) return;
            ChampDestination.Focus();
            // Replaces the selection, or inserts at the caret when nothing is selected.
            ChampDestination.SelectedText = texte;
        }

        private void RetourArriere()
        {
            if (ChampDestination == null) return;
            ChampDestination.Focus();
            // A selection is deleted as a whole, as a physical Backspace would do.
            if (ChampDestination.SelectionLength > 0) { ChampDestination.SelectedText = ""; return; }
            int pos = ChampDestination.SelectionStart;
            // At the start of the field there is nothing to erase.
            if (pos == 0) return;
            // Selects the character just before the caret so that clearing SelectedText removes
            // exactly that one character.
            ChampDestination.Select(pos - 1, 1);
            ChampDestination.SelectedText = "";
        }

        private void EnvoiKey(string code)
        {
            // Only the name before "=" is used; the hex value after it is ignored. An unknown name
            // sends nothing.
            switch (code.Split('=')[0])
            {
                case "VK_LEFT": EnvoieTouche("{LEFT}"); break;
                case "VK_RIGHT": EnvoieTouche("{RIGHT}"); break;
                case "VK_UP": EnvoieTouche("{UP}"); break;
                case "VK_DOWN": EnvoieTouche("{DOWN}"); break;
            }
        }

        /// <summary>
        /// The frame's visibility follows the state; the key labels do not change.
        /// </summary>
        private void CapsLock() { _majuscule = !_majuscule; _cadreMaj.Visible = _majuscule; }

        /// <summary>Envoi d'une touche spéciale au champ via SendKeys.Send, après lui avoir rendu le focus.</summary>
        private void EnvoieTouche(string touche)
        {
            // Without a destination, the keystroke is not sent anywhere at all.
            if (ChampDestination == null) return;
            ChampDestination.Focus();
            // SendKeys delivers to whichever control has focus, so the field must receive focus on
            // the line just before this call.
            SendKeys.Send(touche);
        }
    }
}
