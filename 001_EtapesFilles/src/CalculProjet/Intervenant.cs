namespace CalculProjet;

/// <summary>
/// Un intervenant. S'il a des horaires propres, ses étapes suivent son calendrier ;
/// sinon le calendrier de l'entreprise s'applique.
/// </summary>
public sealed partial record Intervenant
{
    /// <summary>Nom de l'intervenant.</summary>
    public string Nom { get; set; } = "";

    /// <summary>Mail de la personne.</summary>
    public string? Mail { get; set; }
}
