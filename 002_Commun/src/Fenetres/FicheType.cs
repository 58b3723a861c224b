namespace ZalriTix.Fenetres;

using Commun;

/// <summary>
/// Fiche d'une table à valeur unique :
/// libellé du champ et message d'erreur sont passés par la fiche dérivée. Le nom de
/// colonne est le nom de la table.
/// </summary>
public abstract class FicheType : FicheParametre
{
    private readonly ChampSaisie SAI_TYPE;
    private readonly string _col, _message;

    /// <summary>Ouvre la fenêtre.</summary>
    /// <param name="titre">Libellé de la fenêtre.</param>
    /// <param name="libelle">Libellé voulu.</param>
    /// <param name="table">Table concernée.</param>
    /// <param name="message">Message à afficher.</param>
    /// <param name="mode">Mode d'ouverture.</param>
    /// <param name="cle">Clé de la ligne affichée.</param>
    /// <param name="x">Position horizontale.</param>
    /// <param name="y">Position verticale.</param>
    /// <param name="l">Largeur voulue.</param>
    /// <param name="h">Hauteur voulue.</param>
    protected FicheType(string titre, string libelle, string table, string message,
        string mode, string cle, int x, int y, int l, int h)
        : base(titre, 366, 119, mode, cle, table, table, 273, 39)
    {
        // The column is named after the table and is also the key column (the base receives table
        // twice), so the single value is the key.
        _col = table;
        _message = message;
        // Entry is limited to 51 characters.
        SAI_TYPE = SaisieEnHaut(libelle, x, y, l, h, 51);
    }

    /// <summary>Contrôle la saisie.</summary>
    /// <returns>true si réussi.</returns>
    protected override bool Controle()
    {
        return !Obligatoire.Refuse(SAI_TYPE, _message);
    }

    /// <summary>Construit les valeurs à écrire.</summary>
    /// <returns>Valeurs à écrire.</returns>
    protected override Dictionary<string, object?> EcranVersFichier()
    {
        // Only the key column is written. In modification this rewrites the key itself, and the
        // original row is located by the key given at opening.
        return new Dictionary<string, object?> { [_col] = SAI_TYPE.Valeur };
    }

    /// <summary>Remplit la fenêtre depuis l'enregistrement lu.</summary>
    /// <param name="r">Ligne de données reçue.</param>
    protected override void FichierVersEcran(System.Data.DataRow r)
    {
        SAI_TYPE.Valeur = Txt(r[_col]);
    }
}
