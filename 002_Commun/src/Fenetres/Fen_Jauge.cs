using ZalriTix.Commun;
using Syncfusion.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre de patience affichant un titre bordeaux avec le libellé d'étape et une barre de
/// progression rouge (voir <see cref="Progression"/>).
/// </summary>
public class Fen_Jauge : Form
{
    private readonly Label LIB_TITRE;
    private readonly Panel BarreMessage;
    private int _valeur;
    private int _valeurMax = 100;

    public Fen_Jauge() : this("Traitement en cours...") { }

    protected Fen_Jauge(string texteInitial)
    {
        Text = "Fenêtre de patience";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = Theme.Police;
        AutoScaleMode = AutoScaleMode.None;
        // AutoScaleMode is None, so the pixel sizes below are scaled only by EchelleEcran when the
        // window loads.
        Load += (_, _) => EchelleEcran.Applique(this);
        ClientSize = new Size(315, 68);

        Panel radTitre = new Panel
        {
            Name = "RadTitre",
            Location = new Point(0, 0),
            Size = new Size(315, 44),
            BackColor = Theme.Bordeaux
        };
        LIB_TITRE = new Label
        {
            Name = "LIB_TITRE",
            Text = "Patientez..." + Environment.NewLine + texteInitial,
            Location = new Point(1, 6),
            Size = new Size(306, 32),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopCenter,
            UseMnemonic = false
        };
        radTitre.Controls.Add(LIB_TITRE);
        Controls.Add(radTitre);

        BarreMessage = new Panel
        {
            Name = "BarreMessage",
            Location = new Point(0, 44),
            Size = new Size(315, 24),
            BackColor = Color.FromArgb(240, 240, 240)
        };
        // La barre est dessinée à la main (voir DessineJauge).
        BarreMessage.Paint += (_, e) => DessineJauge(e.Graphics);
        Controls.Add(BarreMessage);
    }

    private static readonly Color CouleurJauge = Color.FromArgb(232, 67, 67);

    /// <summary>
    /// Met à jour la barre et, si <paramref name="TitreaAfficher"/> est non vide, le libellé de l'étape en cours.
    /// </summary>
    public void Progression(int Valeur, int ValeurMax = 100, string TitreaAfficher = "")
    {
        // Calls that arrive after the window is closed are ignored.
        if (IsDisposed) return;
        if (TitreaAfficher != "")
            LIB_TITRE.Text = "Patientez..." + Environment.NewLine + TitreaAfficher;
        _valeur = Valeur;
        _valeurMax = ValeurMax;
        // Redessin immédiat : la fenêtre est affichée pendant un traitement qui occupe le fil de l'interface.
        BarreMessage.Invalidate();
        Refresh();
    }

    private void DessineJauge(Graphics g)
    {
        // Nothing is drawn while the value is 0, not even the outline. This also avoids dividing
        // by a zero maximum.
        if (_valeurMax <= 0 || _valeur <= 0) return;
        // Piste encadrée à l'intérieur du panneau, remplie en proportion de la valeur courante.
        Rectangle piste = new Rectangle(4, 5, BarreMessage.Width - 9, BarreMessage.Height - 11);
        using (Pen contour = new Pen(Theme.Bordure)) g.DrawRectangle(contour, piste);
        // The long cast keeps the product from overflowing, and Min caps the bar at 100 %. At the
        // base size the track is 306 px wide, so 50 of 100 gives 305 × 50 / 100 = 152 px.
        int largeur = (int)((long)(piste.Width - 1) * Math.Min(_valeur, _valeurMax) / _valeurMax);
        if (largeur <= 0) return;
        using (SolidBrush pinceau = new SolidBrush(CouleurJauge))
            g.FillRectangle(pinceau, piste.X + 1, piste.Y + 1, largeur, piste.Height - 1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen p = new Pen(Theme.Bordure))
            e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    public static Fen_Jauge OuvreFille(IWin32Window parent) => Affiche(new Fen_Jauge(), parent);

    /// <summary>
    /// Affiche la fenêtre sans attendre (parent optionnel) et déclenche un Refresh initial.
    /// </summary>
    protected static T Affiche<T>(T f, IWin32Window? parent) where T : Form
    {
        if (parent != null) f.Show(parent); else f.Show();
        // Refresh paints the window at once, because the caller keeps the interface thread busy
        // right after Show.
        f.Refresh();
        return f;
    }

    /// <summary>Exécute un traitement avec jauge, fermée dès qu'il renvoie la main.</summary>
    public static void Pendant(IWin32Window parent, Action<Action<int, int, string>> traitement)
    {
        using Fen_Jauge jauge = OuvreFille(parent);
        // A null title becomes "", which keeps the current step label. The using disposes the
        // window when the treatment returns or throws.
        traitement(delegate (int v, int max, string? texte) { jauge.Progression(v, max, texte ?? ""); });
    }
}
