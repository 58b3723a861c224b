/*
 * Draws its own field box (_zone) through Theme.DessineZone and places a borderless TextBox inside
 * it, with the label either to the left or on a 20-pixel row above. Disposition derives _zone from
 * the label placement, Multiligne and EchelleEcran.HauteurChamp, then fits the TextBox inside with
 * padding, so every property that affects geometry reruns it. OnPaint picks the border colour from
 * _focus, which the TextBox's Enter and Leave events toggle. Clicks in the box and focus on the
 * control are forwarded to the TextBox, and text changes are re-raised as Modification.
 * LargeurUtile is also used by ChampCombo.
 */
using System.ComponentModel;

namespace ZalriTix.Commun;

/// <summary>
/// Champ de saisie avec libelle a gauche ou en haut, au style TELRALOR :
/// libelle gris et zone de saisie dessinee, bordee en bordeaux quand elle a le focus.
/// </summary>
public class ChampSaisie : UserControl
{
    private readonly Label _libelle = new();
    private readonly TextBox _saisie = new();
    private int _largeurLibelle = 100;
    private bool _libelleEnHaut;
    private bool _libelleImportant;
    /// <summary>
    /// True while the inner TextBox has focus; OnPaint reads it to choose the border colour.
    /// </summary>
    private bool _focus;
    /// <summary>
    /// Painted box in client coordinates, recomputed by Disposition. It drives painting, click
    /// handling and where the TextBox goes.
    /// </summary>
    private Rectangle _zone;

    public ChampSaisie()
    {
        // UserPaint is needed for OnPaint to draw the box, and ResizeRedraw repaints it after each
        // resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(300, 26);
        BackColor = Color.Transparent;

        _libelle.AutoSize = false;
        _libelle.TextAlign = ContentAlignment.MiddleLeft;
        _libelle.ForeColor = Theme.Gris;
        _libelle.BackColor = Color.Transparent;
        _libelle.UseMnemonic = false;

        // No native border, since the frame is drawn around the TextBox by OnPaint.
        _saisie.BorderStyle = BorderStyle.None;
        _saisie.BackColor = Color.White;
        _saisie.ForeColor = Theme.Texte;
        _saisie.TextChanged += (s, e) => Modification?.Invoke(this, e);
        // Invalidating repaints the border in Bordeaux on entry and back to BordureChamp on exit.
        _saisie.Enter += (s, e) => { _focus = true; Invalidate(); };
        _saisie.Leave += (s, e) => { _focus = false; Invalidate(); };

        Controls.Add(_saisie);
        Controls.Add(_libelle);
        Disposition();
    }

    public event EventHandler? Modification;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Theme.DessineZone(e.Graphics, _zone, FondZone, _focus ? Theme.Bordeaux : Theme.BordureChamp);
    }

    /// <summary>
    /// The zone fill and the TextBox background share this colour, so the box reads as one surface
    /// when disabled.
    /// </summary>
    private Color FondZone => Enabled ? Color.White : Theme.FondGrise;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click on the padding inside the box but outside the TextBox still starts editing.
        if (_zone.Contains(e.Location)) _saisie.Focus();
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TextBox Saisie => _saisie;

    [Category("TELRALOR"), DefaultValue("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string Libelle { get => _libelle.Text; set { _libelle.Text = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(100)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LargeurLibelle { get => _largeurLibelle; set { _largeurLibelle = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool LibelleEnHaut { get => _libelleEnHaut; set { _libelleEnHaut = value; Disposition(); } }

    /// <summary>Libelle en bordeaux et en police de titre.</summary>
    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool LibelleImportant
    {
        get => _libelleImportant;
        set { _libelleImportant = value; _libelle.ForeColor = value ? Theme.Bordeaux : Theme.Gris; _libelle.Font = value ? Theme.PoliceTitre : Theme.Police; Disposition(); }
    }

    [Category("TELRALOR"), DefaultValue("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string Indication { get => _saisie.PlaceholderText; set => _saisie.PlaceholderText = value; }

    [Category("TELRALOR"), DefaultValue(0)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int MaxLength { get => _saisie.MaxLength == 32767 ? 0 : _saisie.MaxLength; set => _saisie.MaxLength = value <= 0 ? 32767 : value; }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool Multiligne { get => _saisie.Multiline; set { _saisie.Multiline = value; _saisie.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None; _saisie.AcceptsReturn = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool AlignementDroite { get => _saisie.TextAlign == HorizontalAlignment.Right; set => _saisie.TextAlign = value ? HorizontalAlignment.Right : HorizontalAlignment.Left; }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool LectureSeule { get => _saisie.ReadOnly; set { _saisie.ReadOnly = value; _saisie.TabStop = !value; } }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Valeur { get => _saisie.Text; set => _saisie.Text = value ?? ""; }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _libelle.ForeColor = Enabled ? (_libelleImportant ? Theme.Bordeaux : Theme.Gris) : Color.Silver;
        // Keeps the TextBox background matched to the zone fill (white or FondGrise).
        _saisie.BackColor = FondZone;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Disposition();
    }

    protected override bool ScaleChildren => false;

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        // Only the label width is scaled here; the zone height follows EchelleEcran.HauteurChamp
        // in Disposition.
        _largeurLibelle = (int)Math.Round(_largeurLibelle * factor.Width);
        base.ScaleControl(factor, specified);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _saisie.Focus();
    }

    /// <summary>Largeur reelle du libelle : la largeur demandee, elargie au texte s'il depasse.</summary>
    internal static int LargeurUtile(Label libelle, int demandee)
    {
        // A width of 0 or less is returned unchanged, which hides the label. An empty text keeps
        // the requested width.
        if (demandee <= 0 || string.IsNullOrEmpty(libelle.Text)) return demandee;
        int mesure = TextRenderer.MeasureText(libelle.Text, libelle.Font).Width;
        // With 100 requested and text measuring 130, the result is 130.
        return Math.Max(demandee, mesure);
    }

    private void Disposition()
    {
        if (_libelleEnHaut)
        {
            _libelle.SetBounds(0, 0, Width, 20);
            _libelle.Visible = true;
            // The zone starts below the 20-pixel label row and is at least 20 high.
            _zone = new Rectangle(0, 20, Width - 1, Math.Max(20, Height - 21));
            // A single-line zone is capped at HauteurChamp - 1.
            if (!_saisie.Multiline) _zone.Height = Math.Min(_zone.Height, EchelleEcran.HauteurChamp - 1);
        }
        else
        {
            int largeurLibelle = Math.Min(LargeurUtile(_libelle, _largeurLibelle), Width);
            _libelle.SetBounds(0, 0, largeurLibelle, Height);
            _libelle.Visible = largeurLibelle > 0;
            // The zone is kept at least 10 wide even when the label takes nearly all the width.
            _zone = new Rectangle(largeurLibelle, 0, Math.Max(10, Width - largeurLibelle - 1), Height - 1);
            if (!_saisie.Multiline && _zone.Height > EchelleEcran.HauteurChamp - 1)
            {
                var h = EchelleEcran.HauteurChamp - 1;
                // A tall single-line control is centred: height 40 with h=25 gives y=(39-25)/2=7.
                _zone = new Rectangle(largeurLibelle, (Height - 1 - h) / 2, _zone.Width, h);
            }
        }

        if (_saisie.Multiline)
            _saisie.SetBounds(_zone.X + 6, _zone.Y + 4, _zone.Width - 12 + 2, _zone.Height - 7);
        else
        {
            int hTexte = _saisie.PreferredHeight;
            // The text is centred with a one-pixel downward offset: a zone 25 high and text 19
            // high give y offset 6/2+1=4.
            _saisie.SetBounds(_zone.X + 6, _zone.Y + Math.Max(1, (_zone.Height - hTexte) / 2 + 1), Math.Max(4, _zone.Width - 12), hTexte);
        }
        // Repaints the box at the new _zone.
        Invalidate();
    }
}
