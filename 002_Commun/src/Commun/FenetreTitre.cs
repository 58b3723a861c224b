/*
 * Base borderless window with its own coloured title strip, for derived forms. The constructor
 * sets up the form and the RADTITRE label. Dragging that label moves the window: on Windows
 * through a native caption message, under Mono by following the mouse. Derived forms then call
 * BoutonsTitre, Table, BoutonAction and Libelle to add their controls. AjouteBarreTitre gives the
 * same strip and close button to any existing form. OnPaint draws a one-pixel frame, since the
 * form has no native border.
 */
namespace ZalriTix.Commun;

using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;

/// <summary>Fenêtre à barre de titre personnalisée (Theme.Bordeaux) + boutons.</summary>
public class FenetreTitre : Form
{
    /// <summary>Bandeau de titre (caché si F11, cf. AffichagePropre)</summary>
    protected readonly Label RADTITRE;

    public FenetreTitre(string titre, int largeur, int hauteur, bool titreCentre = false)
    {
        AffichagePropre.Active(this); // F11 : masque le bandeau + menus de toutes les fenêtres de l'app

        Text = titre;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Outils.MaximisationZoneTravail(this); // plein écran sans masquer la zone de notification
        PositionFenetre.Memorise(this, false); // mémorise la position et rétablit l'écran (une seule fois)
        BackColor = Color.White;
        Font = Theme.Police;
        // Automatic WinForms scaling is turned off so that sizes stay exact pixels; any screen
        // scaling is left to the Load handler registered next.
        AutoScaleMode = AutoScaleMode.None;
        // Load fires on first display, after the derived constructor has added its controls, so
        // the scaling reaches them too.
        Load += (_, _) => EchelleEcran.Applique(this); // échelle écran : agrandir les fenêtres ouvertes
        ClientSize = new Size(largeur, hauteur); // après StartPosition : centré sur la fenêtre parente
        // The form's key handlers see each key before the focused control does.
        KeyPreview = true;

        // The strip is as wide as the client area and anchored left and right, so it stretches
        // with the form. A left-aligned title gets two leading spaces as padding, and UseMnemonic
        // false keeps any '&' visible.
        RADTITRE = new Label
        {
            Text = (titreCentre ? "" : "  ") + titre, Location = new Point(0, 0), Size = new Size(largeur, 30),
            BackColor = Theme.Bordeaux, ForeColor = Color.White, Font = Theme.PoliceTitre,
            TextAlign = titreCentre ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
            UseMnemonic = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        RADTITRE.MouseDown += (s, e) =>
        {
            // Only the left button starts a drag; under Mono the user32 calls are skipped and
            // GlisseSousMono handles the move.
            if (e.Button == MouseButtons.Left && !SousMono)
            {
                // Freeing the label's mouse capture and posting WM_NCLBUTTONDOWN/HTCAPTION makes
                // Windows treat the press as a click on a native caption and run its own move
                // loop.
                ReleaseCapture();
                SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, 2 /* HTCAPTION */, 0);
            }
        };
        // On Windows this returns without attaching anything.
        GlisseSousMono(RADTITRE, this);
        Controls.Add(RADTITRE);
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>Mono n'a pas user32 : la fenêtre y suit la souris tenue sur le bandeau.</summary>
    private static readonly bool SousMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// Records the press point in strip coordinates, then on each move with the left button held
    /// shifts the form by the offset from that point. Example: grab at (10,5) and a move to (25,5)
    /// moves the form 15 px right. The point stays relative because the strip moves with the form.
    /// </summary>
    private static void GlisseSousMono(Control bandeau, Form f)
    {
        if (!SousMono) return;
        // One captured variable per call, shared by the MouseDown and MouseMove handlers.
        Point prise = Point.Empty;
        bandeau.MouseDown += (s, e) => prise = e.Location;
        bandeau.MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) f.Location = new Point(f.Left + e.X - prise.X, f.Top + e.Y - prise.Y); };
    }

    /// <summary>Boutons fermer (+ agrandir/réduire optionnels), alignés à droite.</summary>
    protected void BoutonsTitre(bool reduire = true, bool agrandir = true)
    {
        // Buttons are placed right to left, 33 px apart. With a client width of 800, close goes at
        // x=770, maximise at 737 and minimise at 704, or at 737 when there is no maximise button.
        int x = ClientSize.Width - 30;
        var btnF = new Button { Location = new Point(x, 3), Size = new Size(24, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Theme.StyleBoutonTitre(btnF, "IA_fermer_blanc_16.png");
        btnF.Click += (s, e) => Close();
        Controls.Add(btnF);
        btnF.BringToFront(); // au-dessus des contrôles d'en-tête (affichage en code)
        if (agrandir) { PositionFenetre.Memorise(this, true); x -= 33; var btnA = new Button { Location = new Point(x, 3), Size = new Size(24, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Theme.StyleBoutonTitre(btnA, "IA_agrandir_blanc_16.png");
            // Toggles only between Maximized and Normal.
            btnA.Click += (s, e) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            Controls.Add(btnA); btnA.BringToFront(); }
        if (reduire) { x -= 33;
            var btnR = new Button { Location = new Point(x, 3), Size = new Size(24, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Theme.StyleBoutonTitre(btnR, "IA_reduire_blanc_16.png");
            btnR.Click += (s, e) => Outils.ReduitApplication(this);
            Controls.Add(btnR); btnR.BringToFront(); }
    }

    /// <summary>Crée un tableau SfDataGrid avec colonnes typées.</summary>
    protected SfDataGrid Table(string nom, int x, int y, int l, int h,
        params (string champ, string titre, int largeur, string format, HorizontalAlignment align)[] colonnes)
    {
        // Column auto-generation is off, so the grid shows only the columns passed in.
        var dg = new SfDataGrid { Name = nom, Location = new Point(x, y), Size = new Size(l, h), AutoGenerateColumns = false, AccessibleName = "Table" };
        dg.BeginInit();
        foreach (var c in colonnes)
        {
            // The format "date" gives a dd/MM/yyyy date column, any other non-empty string becomes
            // the number format of a numeric column, and "" gives a text column. Example:
            // ("PRIX","Prix",80,"#,##0.00",Right) becomes a numeric column.
            GridColumn col = c.format == "date" ? new GridDateTimeColumn { Format = "dd/MM/yyyy" }
                : c.format != "" ? new GridNumericColumn { Format = c.format } : (GridColumn)new GridTextColumn();
            col.MappingName = c.champ;
            col.HeaderText = c.titre;
            col.Width = c.largeur;
            // A width of 0 or less hides the column but keeps its field mapping.
            col.Visible = c.largeur > 0;
            col.CellStyle.HorizontalAlignment = c.align;
            dg.Columns.Add(col);
        }
        dg.EndInit();
        Theme.StyleTable(dg, false);
        Controls.Add(dg);
        return dg;
    }

    /// <summary>Ajoute un bandeau de titre bordeaux + bouton fermer à n'importe quelle fenêtre
    /// (les contrôles existants descendent de 30 px ; la taille cliente reste inchangée).</summary>
    public static void AjouteBarreTitre(Form f)
    {
        // Taken before the border is removed, because removing it changes the client size.
        var taille = f.ClientSize;
        f.SuspendLayout();
        // Existing controls move down before the strip and button are added, so those two are not
        // shifted.
        foreach (Control c in f.Controls) c.Top += 30;
        f.FormBorderStyle = FormBorderStyle.None;
        // Width is kept and height grows by 30, so the shifted controls keep their original room
        // below the strip.
        f.ClientSize = new Size(taille.Width, taille.Height + 30);
        var bandeau = new Label
        {
            Name = "RADTITRE", Text = "  " + f.Text, Location = new Point(0, 0), Size = new Size(taille.Width, 30),
            BackColor = Theme.Bordeaux, ForeColor = Color.White, Font = Theme.PoliceTitre,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        bandeau.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left && !SousMono) { ReleaseCapture(); SendMessage(f.Handle, 0xA1 /* WM_NCLBUTTONDOWN */, 2 /* HTCAPTION */, 0); }
        };
        GlisseSousMono(bandeau, f);
        // Keeps the strip in step with later title changes, with the same two-space padding.
        f.TextChanged += (s, e) => bandeau.Text = "  " + f.Text;
        var btn = new Button { Location = new Point(taille.Width - 30, 3), Size = new Size(24, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Theme.StyleBoutonTitre(btn, "IA_fermer_blanc_16.png");
        btn.Click += (s, e) => f.Close();
        f.Controls.Add(bandeau);
        f.Controls.Add(btn);
        // The button was added after the strip, so it is brought in front of it to stay visible.
        btn.BringToFront();
        // The form passed in is not a FenetreTitre, so its frame is drawn from a Paint handler
        // instead of OnPaint.
        f.Paint += (s, e) => { using (var pen = new Pen(Theme.Bordure)) e.Graphics.DrawRectangle(pen, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1); };
        f.ResumeLayout();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Bordure);
        // The -1 is needed because DrawRectangle covers width+1 by height+1 pixels; without it the
        // right and bottom edges would fall outside the client area.
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>Bouton d'action à droite du pied de fenêtre.</summary>
    protected Button BoutonAction(string texte, string image, int x, int y, int l = 100, int h = 45)
    {
        var btn = new Button { Text = texte, Location = new Point(x, y), Size = new Size(l, h) };
        Theme.StyleBoutonAction(btn, image, 8);
        Controls.Add(btn);
        return btn;
    }

    /// <summary>Libellé fonctionnel (gestion, message or).</summary>
    protected Label Libelle(string texte, int x, int y, int l, int h, ContentAlignment alignement = ContentAlignment.TopLeft, Font police = null, Color? couleur = null)
    {
        // The font is set only when one is given; otherwise the label inherits the form's font.
        // The background is transparent and the colour defaults to Theme.Texte.
        var lab = new Label { Text = texte, Location = new Point(x, y), Size = new Size(l, h), TextAlign = alignement, UseMnemonic = false, BackColor = Color.Transparent, ForeColor = couleur ?? Theme.Texte };
        if (police != null) lab.Font = police;
        Controls.Add(lab);
        return lab;
    }
}
