using System;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Barre de 4 px entre des groupes alignés hors de tout SplitContainer. En glissant cette barre,
/// les groupes "avant" grandissent et les "apres" rétrécissent de la même quantité, les groupes
/// "suivants" se déplacent avec — rien ne se superpose. Le décalage est stocké dans le registre,
/// par nom de fenêtre.
/// </summary>
public sealed class SeparateurLibre : Control
{
    private readonly bool _horizontal;
    private readonly Control[] _avant;
    private readonly Control[] _apres;
    private readonly Control[] _suivantsAvant;
    private readonly Control[] _suivantsApres;
    private readonly int _miniAvant;
    private readonly int _miniApres;
    private int _decalage;              // décalage net accumulé, limité par les mini
    private int _depart;
    private int _decalageDepart;
    private bool _glisse;
    private bool _branche;              // écoute du formulaire branchée une seule fois

    /// <param name="suivantsApres">contrôles qui se déplacent avec la barre sans changer de taille</param>
    public SeparateurLibre(string nom, Rectangle zone, bool horizontal,
        Control[] avant, Control[] apres, Control[]? suivantsAvant = null, Control[]? suivantsApres = null,
        int miniAvant = 60, int miniApres = 60)
    {
        Name = nom;
        Bounds = zone;
        _horizontal = horizontal;
        _avant = avant;
        _apres = apres;
        _suivantsAvant = suivantsAvant ?? Array.Empty<Control>();
        _suivantsApres = suivantsApres ?? Array.Empty<Control>();
        _miniAvant = miniAvant;
        _miniApres = miniApres;
        Cursor = horizontal ? Cursors.HSplit : Cursors.VSplit;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        TabStop = false;
        var info = new ToolTip();
        info.SetToolTip(this, "Cliquez sur cette barre pour agrandir ou diminuer les deux champs avoisinants");
        Disposed += (s, e) => info.Dispose();
        HandleCreated += (s, e) => Reprend();                             // restauration dès que le contrôle est créé
    }

    /// <summary>Fixe l'ancrage et renvoie la barre.</summary>
    public SeparateurLibre Ancre(AnchorStyles a) { Anchor = a; return this; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var fond = new SolidBrush(Theme.Separateur);
        if (_horizontal)
        {
            // At most 4 px is painted, centred. The rest of the zone stays BackColor as extra grab
            // area.
            int ep = Math.Min(4, Height);
            e.Graphics.FillRectangle(fond, 0, (Height - ep) / 2, Width, ep);
        }
        else
        {
            int ep = Math.Min(4, Width);
            e.Graphics.FillRectangle(fond, (Width - ep) / 2, 0, ep, Height);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _glisse = true;
        Capture = true;
        // Screen coordinates, because the bar moves during the drag and coordinates relative to
        // the bar would shift under the cursor.
        _depart = Position(Cursor.Position);
        _decalageDepart = _decalage;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_glisse && e.Button != MouseButtons.Left) _glisse = false;     // capture perdue : le relâché n'est pas arrivé
        if (!_glisse) return;
        Applique(_decalageDepart + Position(Cursor.Position) - _depart);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _glisse = false;
        Capture = false;
    }

    // Coordonnée perpendiculaire à la barre, en écran.
    private int Position(Point ecran) => _horizontal ? ecran.Y : ecran.X;
    private static int Taille(Control c, bool h) => h ? c.Height : c.Width;

    private void Applique(int voulu)
    {
        // voulu is an absolute offset from the starting layout. Subtracting the accumulated
        // _decalage turns it into a step from the current position, so a drag replays from the
        // press point without drift.
        int n = voulu - _decalage;                                     // net par rapport à la position actuelle
        if (n == 0) return;
        // Les mini bornent le décalage.
        foreach (Control c in _avant) n = Math.Max(n, _miniAvant - Taille(c, _horizontal));
        // Each apres control keeps _miniApres. For example, 80 with a minimum of 60 gives n ≤ 20.
        // This bound is applied last, so it wins if the two conflict.
        foreach (Control c in _apres) n = Math.Min(n, Taille(c, _horizontal) - _miniApres);
        if (n == 0) return;
        Parent?.SuspendLayout();                                       // un seul recalcul de la disposition
        foreach (Control c in _avant)
            if (_horizontal) c.Height += n; else c.Width += n;
        // The apres controls move by n and then shrink by n, so their far edge stays put. The bar
        // moves too, so it stays on the boundary.
        foreach (Control c in _suivantsAvant.Concat(_apres).Concat(_suivantsApres).Append(this))
            if (_horizontal) c.Top += n; else c.Left += n;
        foreach (Control c in _apres)
            if (_horizontal) c.Height -= n; else c.Width -= n;
        Parent?.ResumeLayout();
        Parent?.Update();
        // Only the clamped step is added, so _decalage always matches the real sizes, and that
        // value is what gets saved.
        _decalage += n;
    }

    // Clé de registre nommée selon la fenêtre.
    private string Cle(Form f) => "Software\\BELVIDEX\\SOFTYGESTPROJET2\\Separateurs\\" + Procedures.NomFenetre(f);

    private void Reprend()
    {
        var f = FindForm();
        // _branche is set only once a form is found, so a handle created before parenting can
        // retry on a later HandleCreated.
        if (f == null || _branche) return;
        _branche = true;                 // branchement unique
        // Shown has already fired on a visible form, so the restore is posted to run after the
        // current message.
        if (f.Visible) BeginInvoke(new Action(Restaure));
        else f.Shown += (s, e) => Restaure();
        // The offset is written as an invariant-culture string, which the int.TryParse in Restaure
        // reads back. Registry errors are swallowed so closing is never blocked.
        f.FormClosing += (s, e) =>
        {
            // enregistre le décalage à la fermeture de la fenêtre
            try { using var r = Registry.CurrentUser.CreateSubKey(Cle(f)); r.SetValue(Name, _decalage.ToString(CultureInfo.InvariantCulture)); } catch { }
        };
    }

    // Rejoue le décalage enregistré au moment où la fenêtre est affichée ; les mini peuvent le tronquer.
    private void Restaure()
    {
        try
        {
            using var r = Registry.CurrentUser.OpenSubKey(Cle(FindForm()!));
            string? v = r?.GetValue(Name) as string;
            if (v != null && int.TryParse(v, out int d)) Applique(d);
        }
        catch { }
    }
}
