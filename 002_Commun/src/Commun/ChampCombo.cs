/*
 * Pairs a label with a ComboTelralor drop-down and keeps the two side by side through Disposition,
 * which reruns whenever the label text, label width, size or importance changes. Remplit binds a
 * copy of a DataTable, optionally with a leading row that holds the value column's zero value, and
 * then restores the previous selection through Valeur. Valeur reads and selects rows by searching
 * the bound table's value column. EstVide, ValeurId and ValeurTexte are derived from Valeur. User
 * selections are re-raised as SelectionLigne with this control as sender.
 */
using System.ComponentModel;

namespace ZalriTix.Commun;

/// <summary>Liste deroulante avec libelle, au style TELRALOR.</summary>
public class ChampCombo : UserControl
{
    private readonly Label _libelle = new();
    private readonly ComboTelralor _combo = new();
    /// <summary>
    /// Requested label width in pixels. LargeurUtile widens it to fit the text, and ScaleControl
    /// rescales it with the screen.
    /// </summary>
    private int _largeurLibelle = 100;
    private bool _libelleImportant;

    public ChampCombo()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(300, 26);
        BackColor = Color.Transparent;
        _libelle.TextAlign = ContentAlignment.MiddleLeft;
        _libelle.ForeColor = Theme.Gris;
        _libelle.UseMnemonic = false;
        _libelle.BackColor = Color.Transparent;
        // SelectionChangeCommitted is raised for user choices only, so selections made through
        // Valeur or Remplit do not raise SelectionLigne.
        _combo.SelectionChangeCommitted += (s, e) => SelectionLigne?.Invoke(this, e);
        Controls.Add(_combo);
        Controls.Add(_libelle);
        Disposition();
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ComboBox Combo => _combo;

    [Category("TELRALOR"), DefaultValue("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string Libelle { get => _libelle.Text; set { _libelle.Text = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(100)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LargeurLibelle { get => _largeurLibelle; set { _largeurLibelle = value; Disposition(); } }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool LibelleImportant
    {
        get => _libelleImportant;
        set { _libelleImportant = value; _libelle.ForeColor = value ? Theme.Bordeaux : Theme.Gris; _libelle.Font = value ? Theme.PoliceTitre : Theme.Police; Disposition(); }
    }

    /// <summary>
    /// Remplit la liste a partir d'une table deja chargee.
    /// Quand la premiere ligne a la meme rubrique des deux cotes, on prend un double
    /// de l'affichage et on insere le texte, pour garder la rubrique memorisee entiere.
    /// </summary>
    public void Remplit(System.Data.DataTable donnees, string rubAffichee, string rubMemorisee, string? premiereLigne = null)
    {
        // Rebinding loses the selection, so the current value is kept and reapplied at the end. If
        // the new table lacks that value, nothing stays selected.
        var memoire = Valeur;
        // Working on a copy leaves the caller's table without the added column and row.
        var copie = donnees.Copy();
        // The leading row stores the zero value in the value column and premiereLigne as its
        // display text. With a single shared column one would overwrite the other, and a numeric
        // column could not hold the text, so a separate string display column is built.
        if (premiereLigne != null && rubAffichee == rubMemorisee)
        {
            copie.Columns.Add("__AFFICHE", typeof(string));
            foreach (System.Data.DataRow l in copie.Rows) l["__AFFICHE"] = System.Convert.ToString(l[rubMemorisee]);
            rubAffichee = "__AFFICHE";
        }
        if (premiereLigne != null)
        {
            var l = copie.NewRow();
            // For an Int32 column the leading row stores 0, for a string column "". Choosing that
            // row therefore makes Valeur equal ValeurVide, and EstVide is true.
            l[rubMemorisee] = ValeurParDefaut(copie.Columns[rubMemorisee].DataType);
            l[rubAffichee] = premiereLigne;
            copie.Rows.InsertAt(l, 0);
        }
        // Detaching first lets the new DisplayMember and ValueMember be set before the copy is
        // bound.
        _combo.DataSource = null;
        _combo.DisplayMember = rubAffichee;
        _combo.ValueMember = rubMemorisee;
        _combo.DataSource = copie;
        Valeur = memoire;
    }

    [Category("TELRALOR"), DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool LectureSeule { get => _combo.LectureSeule; set { _combo.LectureSeule = value; _combo.TabStop = !value; } }

    /// <summary>Valeur nulle de la rubrique : 0 pour un entier, "" pour un texte.</summary>
    private static object ValeurParDefaut(Type type) => type == typeof(string) ? "" : Convert.ChangeType(0, type);

    /// <summary>Valeur nulle de la rubrique memorisee, null sans table ou sans rubrique.</summary>
    private object? ValeurVide
    {
        get
        {
            // When the list is not bound to a DataTable or has no ValueMember, there is no column
            // type to derive a zero value from.
            if (_combo.DataSource is not System.Data.DataTable donnees || _combo.ValueMember == "")
                return null;
            return ValeurParDefaut(donnees.Columns[_combo.ValueMember].DataType);
        }
    }

    /// <summary>Valeur de la ligne choisie, valeur nulle de la rubrique si rien de choisi.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object? Valeur
    {
        // With no row selected, this returns the column's zero value (0 or ""), not null, once a
        // table is bound.
        get => _combo.SelectedIndex < 0 || _combo.SelectedValue == null ? ValeurVide : _combo.SelectedValue;
        set
        {
            // A value set before Remplit has bound a table is ignored.
            if (_combo.DataSource is not System.Data.DataTable donnees) return;
            // Null and DBNull are searched as the column's zero value, so they select the leading
            // row that Remplit inserted, if there is one.
            object? recherche = value == null || value == DBNull.Value ? ValeurVide : value;
            var colonne = donnees.Columns[_combo.ValueMember];
            int pos = -1;
            // The first matching row wins when values repeat. Comparison goes through
            // Outils.ValeursEgales rather than ==, since the values are boxed.
            for (int i = 0; i < donnees.Rows.Count; i++)
                if (Outils.ValeursEgales(donnees.Rows[i][colonne], recherche)) { pos = i; break; }
            _combo.SelectedIndex = pos;
            if (pos < 0) _combo.SelectedIndex = -1;
        }
    }

    /// <summary>Vrai quand aucune valeur reelle n'est choisie.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool EstVide => Outils.ValeursEgales(Valeur, ValeurVide) || Valeur is null or DBNull;

    /// <summary>
    /// Convert.ToInt64 throws on a text value that is not numeric, such as a display label.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public long ValeurId => Valeur is null or DBNull ? 0 : Convert.ToInt64(Valeur);

    /// <summary>
    /// Invariant culture makes a decimal 1.5 read as "1.5" whatever the user's locale.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ValeurTexte => Valeur is null or DBNull ? "" : Convert.ToString(Valeur, System.Globalization.CultureInfo.InvariantCulture)!;

    /// <summary>Declenche quand l'utilisateur choisit une ligne.</summary>
    public event EventHandler? SelectionLigne;

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Disabled labels turn silver. Re-enabling restores the colour implied by
        // LibelleImportant.
        _libelle.ForeColor = Enabled ? (_libelleImportant ? Theme.Bordeaux : Theme.Gris) : Color.Silver;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Disposition(); }
    /// <summary>
    /// Children are not scaled automatically. Their positions come from Disposition after the
    /// control's own bounds are scaled.
    /// </summary>
    protected override bool ScaleChildren => false;

    protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
    {
        // A label width of 100 at factor 1.5 becomes 150.
        _largeurLibelle = (int)Math.Round(_largeurLibelle * factor.Width);
        // La DropDownList n'a pas de redimensionnement libre (autosize Windows) :
        // on l'agrandit donc directement avec l'ecran.
        _combo.ItemHeight = (int)Math.Round(_combo.ItemHeight * factor.Height);
        base.ScaleControl(factor, specified);
    }

    // La hauteur ne descend jamais sous celle de la liste deroulante.
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // Setting a height of 20 when the drop-down is 23 high yields 23.
        if (_combo != null && height < _combo.Height) height = _combo.Height;
        base.SetBoundsCore(x, y, width, height, specified);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Focus given to the control is handed to the drop-down so the keyboard works at once.
        _combo.Focus();
    }

    private void Disposition()
    {
        // The label width is the larger of the request and the measured text, capped at the
        // control width, and the drop-down takes the rest. For width 300 and label 100, the list
        // sits at x=100 with width 200, centred vertically: height 26 and list 21 give y=2.
        int largeurLibelle = Math.Min(ChampSaisie.LargeurUtile(_libelle, _largeurLibelle), Width);
        _libelle.SetBounds(0, 0, largeurLibelle, Height);
        _combo.SetBounds(largeurLibelle, Math.Max(0, (Height - _combo.Height) / 2), Width - largeurLibelle, _combo.Height);
    }
}
