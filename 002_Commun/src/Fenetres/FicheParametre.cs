using System.Data;

namespace ZalriTix.Fenetres;

using Commun;

/// <summary>
/// Canevas des fiches de paramètre à une valeur.
/// La fonction appelante les ouvre toutes de la même manière : un bouton d'ajout
/// (le « + » à droite du champ), un test de droit, puis le champ est complété avec
/// la valeur créée si la fiche est validée.
/// </summary>
public abstract class FicheParametre : FicheSimple
{
    /// <summary>Table visée.</summary>
    private readonly string _table;
    /// <summary>
    /// _ancienneCle is the key the window was opened with. It finds the row in Lit and targets the
    /// update in Valide, so a key edited on screen still updates the original row.
    /// </summary>
    private readonly string _colCle;
    private readonly string _ancienneCle;

    /// <summary>Valeur enregistrée.</summary>
    public string Valeur { get; private set; } = "";

    /// <summary>Ouvre la fenêtre.</summary>
    /// <param name="titre">Libellé de la fenêtre.</param>
    /// <param name="largeur">Largeur voulue.</param>
    /// <param name="hauteur">Hauteur voulue.</param>
    /// <param name="mode">Mode d'ouverture.</param>
    /// <param name="cle">Clé de la ligne affichée.</param>
    /// <param name="table">Table concernée.</param>
    /// <param name="colCle">Colonne de la clé.</param>
    /// <param name="xOk">Colonne des boutons à droite.</param>
    /// <param name="yOk">Ligne du bouton de validation.</param>
    protected FicheParametre(string titre, int largeur, int hauteur, string mode, string cle,
        string table, string colCle, int xOk, int yOk)
        : base(titre, largeur, hauteur, mode, 0L, xOk, yOk)
    {
        _table = table;
        _colCle = colCle;
        // A null key becomes empty, so Lit and Modifie never receive null.
        _ancienneCle = cle ?? "";
    }

    /// <summary>Champ avec libellé au-dessus, pour les fichiers à zone unique.</summary>
    /// <param name="lib">Libellé affiché.</param>
    /// <param name="x">Position horizontale.</param>
    /// <param name="y">Position verticale.</param>
    /// <param name="l">Largeur voulue.</param>
    /// <param name="h">Hauteur voulue.</param>
    /// <param name="max">Longueur maximale acceptée.</param>
    /// <returns>Contrôle concerné.</returns>
    protected ChampSaisie SaisieEnHaut(string lib, int x, int y, int l, int h, int max)
    {
        return Ajoute(new ChampSaisie
        {
            Libelle = lib,
            LibelleEnHaut = true,
            Location = new Point(x, y),
            Size = new Size(l, h),
            MaxLength = max
        });
    }

    /// <summary>Lit.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Lit()
    {
        // An empty table makes Lit fail, and the Load handler then reports that there is no record
        // and closes the window.
        if (Convert.ToInt32(Bdd.Valeur($"SELECT COUNT(*) FROM {_table}")) == 0) return false;
        var r = Bdd.LitRecherchePremier(_table, _colCle, _ancienneCle);
        if (r == null) return false;
        FichierVersEcran(r);
        return true;
    }

    /// <summary>Valide.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Valide()
    {
        if (!Controle()) return false;
        var v = EcranVersFichier();
        try
        {
            // Any mode other than "Création" updates the row found by the key given at opening.
            if (ModeOuverture == "Création")
                Bdd.Ajoute(_table, v);
            else
                Bdd.Modifie(_table, v, _colCle, _ancienneCle);
        }
        catch (Exception e)
        {
            // The write error is shown and validation is refused, so the window stays open with
            // the input intact.
            Outils.Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement") + Environment.NewLine + e.Message);
            return false;
        }

        // The key is read back from the written values, so EcranVersFichier must include _colCle.
        // Otherwise this throws after the write has already been done. In creation this is the new
        // key that Nouveau hands to the caller.
        Valeur = Convert.ToString(v[_colCle]) ?? "";
        return true;
    }

    /// <summary>Remplit l'écran depuis la ligne lue.</summary>
    /// <param name="r">Ligne lue.</param>
    protected abstract void FichierVersEcran(DataRow r);

    /// <summary>Construit les valeurs à écrire.</summary>
    /// <returns>Valeurs à écrire.</returns>
    protected abstract Dictionary<string, object?> EcranVersFichier();

    /// <summary>Contrôles propres à la fiche.</summary>
    /// <returns>true si réussi.</returns>
    protected abstract bool Controle();

    /// <summary> Ouvre la fiche demandée par un champ à liste. Le bouton « + »
    /// de chaque fiche sélectionne la valeur créée
    /// dans le champ qui a ouvert la fenêtre.</summary>
    /// <param name="parent">Fenêtre parente.</param>
    /// <param name="droit">Droit demandé.</param>
    /// <param name="fiche">Fiche visée.</param>
    /// <param name="apres">Action associée.</param>
    public static void Nouveau(System.Windows.Forms.IWin32Window parent, string droit,
        Func<FicheParametre> fiche, Action<string> apres)
    {
        // Without the right, nothing opens and apres is never called.
        if (!Droits.Autorise(droit)) return;
        using var f = fiche();
        // apres runs only on OK, which is set only after Valide succeeded. The window is disposed
        // afterwards and only the string leaves it.
        if (f.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK) apres(f.Valeur);
    }

    /// <summary>Recharge un champ liste après une modification.</summary>
    /// <param name="c">Contrôle visuel.</param>
    /// <param name="donnees">Données visées.</param>
    /// <param name="rubAffichee">Colonne affichée.</param>
    /// <param name="rubMemorisee">Colonne mémorisée.</param>
    /// <param name="valeur">Valeur saisie.</param>
    public static void Rafraichit(ChampCombo c, DataTable donnees, string rubAffichee, string rubMemorisee, object? valeur)
    {
        // The current selection is kept so that refilling the list with a null valeur does not
        // lose it.
        var courant = c.Valeur;
        c.Remplit(donnees, rubAffichee, rubMemorisee, "");
        c.Valeur = valeur ?? courant;
    }
}
