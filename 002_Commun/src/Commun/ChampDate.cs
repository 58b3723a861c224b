/*
 * Date field control with a label on the left and a DateTimePicker showing dd/MM/yyyy with a check
 * box; an unchecked box means no date. Disposition places both children whenever the label, its
 * width or the control size changes. Child scaling is off, so only the label width is scaled, by
 * hand. Modification fires for typed changes and for real changes made through Valeur.
 */
using System.ComponentModel;

namespace ZalriTix.Commun;

/// <summary>
/// Champ de date avec libellé à gauche, au style TELRALOR. La case du champ décochée : pas de date (Valeur null).
/// </summary>
public class ChampDate : UserControl
{
    private readonly Label _libelle = new();
    private readonly DateTimePicker _date = new();
    private int _largeurLibelle = 100;
    private bool _remplit;

    public ChampDate()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(300, 26);
        BackColor = Color.Transparent;
        _libelle.TextAlign = ContentAlignment.MiddleLeft;
        _libelle.ForeColor = Theme.Gris;
        _libelle.Font = Theme.Police;
        _libelle.UseMnemonic = false;
        _libelle.BackColor = Color.Transparent;
        _date.Format = DateTimePickerFormat.Custom;
        _date.CustomFormat = "dd/MM/yyyy";
        _date.ShowCheckBox = true;
        _date.Font = Theme.Police;
        // _remplit is true only while the Valeur setter runs, so the picker changes it makes are
        // not reported here; the setter raises Modification itself.
        _date.ValueChanged += (s, e) => { if (!_remplit) Modification?.Invoke(this, e); };
        Controls.Add(_date);
        Controls.Add(_libelle);
        Disposition();
    }

    /// <summary>Déclenché quand la date change (saisie ou Valeur).</summary>
    public event EventHandler? Modification;

    [Category("TELRALOR"), DefaultValue("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string Libelle { get => _libelle.Text; set { _libelle.Text = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(100)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LargeurLibelle { get => _largeurLibelle; set { _largeurLibelle = value; Disposition(); } }

    /// <summary>La date choisie (sans heure), null si la case est décochée.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime? Valeur
    {
        get => _date.Checked ? _date.Value.Date : null;
        set
        {
            // The previous value is kept so Modification fires only when the resulting date
            // differs: setting the same date twice raises nothing the second time.
            DateTime? avant = Valeur;
            _remplit = true;
            try
            {
                // For null the picker's date is left as it is and only the box is unchecked.
                if (value != null) _date.Value = value.Value.Date;
                _date.Checked = value != null;
            }
            finally { _remplit = false; }
            if (Valeur != avant) Modification?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _libelle.ForeColor = Enabled ? Theme.Gris : Color.Silver;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Disposition(); }
    protected override bool ScaleChildren => false;

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        // With child scaling off, the label width follows by hand: 100 at a factor of 1.5 becomes
        // 150.
        _largeurLibelle = (int)Math.Round(_largeurLibelle * factor.Width);
        base.ScaleControl(factor, specified);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _date.Focus();
    }

    private void Disposition()
    {
        int largeurLibelle = Math.Min(ChampSaisie.LargeurUtile(_libelle, _largeurLibelle), Width);
        _libelle.SetBounds(0, 0, largeurLibelle, Height);
        // If the label keeps 100, a control 300 wide and 26 high with a 23-high picker puts the
        // picker at x 100, y 1, width 200; its width never drops below 10.
        _date.SetBounds(largeurLibelle, Math.Max(0, (Height - _date.Height) / 2), Math.Max(10, Width - largeurLibelle), _date.Height);
    }
}
