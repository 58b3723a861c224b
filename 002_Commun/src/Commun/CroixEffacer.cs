namespace ZalriTix.Commun;

using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Croix posée dans une zone de recherche texte : un clic efface en un geste.</summary>
public static class CroixEffacer
{
    private static readonly ToolTip _bulle = new ToolTip();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    private const int EM_SETMARGINS = 0xD3, EC_RIGHTMARGIN = 2;

    /// <summary>Croix posée dans le champ de saisie d'un ChampSaisie.</summary>
    public static void Ajoute(ChampSaisie champ) => Ajoute(champ.Saisie);

    /// <summary>Croix posée sur le côté droit du champ texte, avec une marge droite réservée.</summary>
    public static void Ajoute(TextBox t)
    {
        Label croix = new Label
        {
            Text = "✕", Dock = DockStyle.Right, Width = 20, TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand, ForeColor = Color.FromArgb(138, 148, 160),
            BackColor = t.BackColor, Font = new Font("Segoe UI", 8.5f),
            Visible = t.Text != ""
        };
        _bulle.SetToolTip(croix, "Effacer la recherche");
        croix.MouseEnter += (s, e) => croix.ForeColor = Color.FromArgb(155, 28, 28);
        croix.MouseLeave += (s, e) => croix.ForeColor = Color.FromArgb(138, 148, 160);
        croix.Click += (s, e) => { t.Text = ""; t.Focus(); };
        t.Controls.Add(croix);
        t.TextChanged += (s, e) => croix.Visible = t.Text != "";
        t.BackColorChanged += (s, e) => croix.BackColor = t.BackColor;
        void marge()
        {
            if (t.IsHandleCreated) SendMessage(t.Handle, EM_SETMARGINS, (nint)EC_RIGHTMARGIN, (nint)(croix.Width << 16));
        }
        t.HandleCreated += (s, e) => marge();
        t.FontChanged += (s, e) => marge();
        marge();
    }
}
