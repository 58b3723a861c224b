using ZalriTix.Commun;
using Syncfusion.Windows.Forms;
using System.Drawing;

namespace ZalriTix.Fenetres;

/// <summary>
/// Base des fenêtres de patience (titre « Patientez... », libellé centré en haut de sa zone) :
/// <c>FEN_AttenteSauvegarde</c> et <c>FEN_AttenteIntegrite</c>, qui ne diffèrent que par leur
/// format, leur texte et la zone d'affichage.
/// </summary>
public abstract class FenetreAttente : FenetreTitre
{
    /// <summary>
    /// Set after the base constructor, so this caption replaces the one passed to it.
    /// </summary>
    protected FenetreAttente(string titreFenetre, int largeur, int hauteur, string texte, Rectangle zoneTexte)
        : base("Patientez...", largeur, hauteur, true)
    {
        Text = titreFenetre;
        StartPosition = FormStartPosition.CenterScreen;
        Libelle(texte, zoneTexte.X, zoneTexte.Y, zoneTexte.Width, zoneTexte.Height,
            ContentAlignment.TopCenter, Theme.PoliceTitre,
            Theme.Bordeaux).Name = "LIB_Libellé1";
    }

    protected static T OuvreFille<T>(T f, IWin32Window? parent) where T : FenetreAttente
    {
        if (parent != null) f.Show(parent); else f.Show();
        // Forces an immediate paint so the text appears even if the caller then keeps the UI
        // thread busy.
        f.Refresh();
        return f;
    }
}
