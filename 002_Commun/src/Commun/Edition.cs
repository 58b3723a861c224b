namespace ZalriTix.Commun;

/// <summary>Ce que comprend l'édition du logiciel.</summary>
public static class Edition
{
    /// <summary>
    /// Le clavier virtuel des écrans tactiles est de l'édition : les fenêtres de saisie de code l'affichent,
    /// sauf sur un poste réglé pour s'en passer (Parametres.NePasUtiliserClavierVirtuel).
    /// </summary>
    public static readonly bool ClavierVirtuel = true;
}
