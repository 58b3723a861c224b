/*
 * Modal borderless popup that asks whether the grid is shown with or without a background grid. It
 * returns 1 or 2 for the checked radio button, or 0 on cancel. Ouvre creates the popup, waits on
 * ShowDialog, then reads Retour before the using block disposes the form.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre de choix de l'affichage de la grille : 1 = avec grille de fond,
/// 2 = sans grille de fond, 0 = annulé.
/// </summary>
public class Popup_Grille : Form
{
    /// <summary>
    /// Kept in label order, so the button at index i stands for return code i + 1.
    /// </summary>
    private readonly RadioButton[] Sel_Grille;

    public int Retour { get; private set; }

    public Popup_Grille()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = Theme.Police;
        AutoScaleMode = AutoScaleMode.None;
        Load += (_, _) => EchelleEcran.Applique(this);
        ClientSize = new Size(258, 219);
        // Local helper that puts every button on the same row at y 150, styles it and adds it to
        // the form.
        Button Bouton(string nom, string texte, string image, int x)
        {
            Button b = new Button { Name = nom, Text = texte, Location = new Point(x, 150), Size = new Size(100, 45) };
            Theme.StyleBoutonAction(b, image);
            Controls.Add(b);
            return b;
        }
        string[] libelles = { "Avec Grille de fond", "Sans Grille de fond" };
        Sel_Grille = new RadioButton[libelles.Length];
        for (int i = 0; i < libelles.Length; i++)
        {
			// BackColor forcé à blanc, comme le fond de la fenêtre.
			Sel_Grille[i] = new RadioButton { Name = "Sel_Grille" + (i + 1), Text = libelles[i],
                Location = new Point(43, 30 + i * 47), Size = new Size(174, 26),
                ForeColor = Theme.Gris, BackColor = Color.White, UseMnemonic = false };
            Controls.Add(Sel_Grille[i]);
        }
        // With the first option checked from the start, FindIndex always finds a checked button,
        // so OK returns at least 1.
        Sel_Grille[0].Checked = true;

        Button Annuler = Bouton("Annuler", "Annuler", "IA_annuler_gris_24.png", 23);
        Button OK = Bouton("OK", "OK", "IA_ok_gris_24.png", 135);
        Annuler.Click += (_, _) => { Retour = 0; Close(); };
        // Example: with "Sans Grille de fond" checked, FindIndex gives 1, so Retour is 2.
        OK.Click += (_, _) => { Retour = Array.FindIndex(Sel_Grille, r => r.Checked) + 1; Close(); };
        // Enter runs OK and Escape runs Annuler; closing the popup any other way leaves Retour at
        // its default 0.
        AcceptButton = OK; CancelButton = Annuler;
    }

    /// <summary>
    /// The form has no border style, so a one-pixel frame is drawn in the theme border colour.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (Pen p = new Pen(Theme.Bordure))
            e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>Ouvre cette fenêtre en modal et renvoie le choix de l'utilisateur.</summary>
    public static int Ouvre(IWin32Window parent)
    {
        using Popup_Grille f = new Popup_Grille();
        f.ShowDialog(parent);
        // Read after ShowDialog returns and before the using block disposes the form.
        return f.Retour;
    }
}
