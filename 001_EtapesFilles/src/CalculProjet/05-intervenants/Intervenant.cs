namespace CalculProjet;

/// <summary>
/// Un intervenant. S'il a des horaires propres, ses étapes suivent son calendrier ;
/// sinon le calendrier de l'entreprise s'applique.
/// </summary>
public sealed class Intervenant
{
    public long Id { get; set; }

    /// <summary>Nom de l'intervenant.</summary>
    public string Nom { get; set; } = "";

    /// <summary>Mail de la personne.</summary>
    public string? Mail { get; set; }

    /// <summary>
    /// Horaires propres de l'intervenant.
    /// Null : ses étapes suivent le calendrier de l'entreprise.
    /// </summary>
    public Horaires? HorairesPropres { get; set; }
}
