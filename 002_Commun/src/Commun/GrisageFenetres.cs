using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>Grisage du parent lors des fenêtres modales, par un voile gris semi-transparent
/// posé sur toute la fenêtre du propriétaire.
/// Les modales sont ouverts en <c>ShowDialog(this)</c>, mais beaucoup passent le parent en paramètre (propriétaire faux) :
/// on retrouve donc le propriétaire par sa fenêtre Win32 (GetWindow GW_OWNER), pas uniquement par Form.Owner.</summary>
public static class GrisageFenetres
{
    public static readonly Color Couleur = Color.FromArgb(128, 128, 128);

    /// <summary>Opacité du carré gris au-dessus du parent : atténue sans masquer.</summary>
    public const double Opacite = 0.45;

    // Fenêtres déjà traitées (faibles références : aucune fuite à la fermeture).
    private static readonly ConditionalWeakTable<Form, object> _traitees = new();

    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    private const uint GW_OWNER = 4;
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x0010;

    public static void Fenetre(Form fille)
    {
        // The veil is a form itself, so it is excluded to avoid veiling a veil. Non-modal forms
        // are ignored, and each form is handled only once.
        if (fille is Voile || !fille.Modal || _traitees.TryGetValue(fille, out _)) return;
        // The form is recorded before the owner lookup, so a form whose owner cannot be found is
        // not tried again.
        _traitees.Add(fille, null);

        Form parent = fille.Owner;
        // Handle is read only when it already exists, because reading it would otherwise force the
        // window to be created.
        if (parent == null && fille.IsHandleCreated)
            parent = Control.FromHandle(GetWindow(fille.Handle, GW_OWNER)) as Form; // ShowDialog(this)
        // No veil is placed over a hidden or minimized owner, or over another veil.
        if (parent == null || parent is Voile || !parent.Visible || parent.WindowState == FormWindowState.Minimized) return;

        var voile = new Voile(parent);
        // The veil is owned by the parent, so Windows keeps it above the parent.
        voile.Show(parent);
        // The veil is inserted directly below the modal in the Z order. The zero position and size
        // are ignored because of NOMOVE and NOSIZE, and NOACTIVATE keeps focus on the modal.
        SetWindowPos(voile.Handle, fille.Handle, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        // The veil may already be disposed, for instance if it was closed along with its owner.
        fille.FormClosed += (s, e) => { if (!voile.IsDisposed) voile.Close(); };
    }

    /// <summary>Voile gris : recouvre toute la fenêtre du propriétaire, semi-transparent,
    /// sans activation — la fenêtre modale reste seule au premier plan et les clics passent au travers.
    /// Suit le propriétaire (déplacement, redimensionnement) ; se ferme avec la fille ;
    /// placé juste sous la fille (gère la hiérarchie des modales emboîtées).</summary>
    private sealed class Voile : Form
    {
        private readonly Form _mere;

        public Voile(Form mere)
        {
            _mere = mere;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Couleur;
            Opacity = Opacite;
            // These are the initial bounds only; Suit keeps them in step afterwards.
            Bounds = mere.Bounds;
            mere.LocationChanged += Suit;
            mere.SizeChanged += Suit;
            // Unsubscribing stops the parent from keeping a reference to a closed veil and calling
            // Suit on it.
            FormClosed += (s, e) => { mere.LocationChanged -= Suit; mere.SizeChanged -= Suit; };
        }

        private void Suit(object sender, EventArgs e) { if (!IsDisposed) Bounds = _mere.Bounds; }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x00000020 /* WS_EX_TRANSPARENT : clics laissés au propriétaire */;
                return cp;
            }
        }
    }
}
