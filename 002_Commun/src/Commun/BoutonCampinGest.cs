namespace ZalriTix.Commun;

/// <summary>
/// Bouton au style TELRALOR : blanc bordé, bordeaux quand il est le bouton principal de la fenêtre,
/// ou aux couleurs données (FondPerso, TextePerso). Il sert aussi de bouton OK/Annuler (AcceptButton, CancelButton).
/// </summary>
public class BoutonCampinGest : Button
{
    private static readonly Color BordeauxFonce = Color.FromArgb(139, 22, 48);
    private static readonly Color Survol = Color.FromArgb(236, 240, 245);

    private bool _principal;
    private Color _fondPerso = Color.Empty;
    private Color _textePerso = Color.Empty;

    public BoutonCampinGest()
    {
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        Couleurs();
    }

    /// <summary>Bouton principal de la fenêtre : bordeaux, texte blanc.</summary>
    public bool Principal
    {
        get => _principal;
        set { _principal = value; Couleurs(); }
    }

    /// <summary>Fond propre à ce bouton (Color.Empty : celui du style).</summary>
    public Color FondPerso
    {
        get => _fondPerso;
        set { _fondPerso = value; Couleurs(); }
    }

    /// <summary>Couleur du texte propre à ce bouton (Color.Empty : celle du style).</summary>
    public Color TextePerso
    {
        get => _textePerso;
        set { _textePerso = value; Couleurs(); }
    }

    private void Couleurs()
    {
        Color fond = !_fondPerso.IsEmpty ? _fondPerso : _principal ? Theme.Bordeaux : Color.White;
        BackColor = fond;
        ForeColor = !_textePerso.IsEmpty ? _textePerso : _principal ? Color.White : Theme.Texte;
        FlatAppearance.BorderColor = _principal && _fondPerso.IsEmpty ? Theme.Bordeaux : Theme.Bordure;
        FlatAppearance.MouseOverBackColor = !_fondPerso.IsEmpty ? fond : _principal ? BordeauxFonce : Survol;
        FlatAppearance.MouseDownBackColor = !_fondPerso.IsEmpty ? fond : _principal ? BordeauxFonce : Theme.Bordure;
    }
}
