namespace CalculProjet;

/// <summary>
/// Une plage horaire d'une journée de travail, exprimée en durée depuis
/// minuit (par exemple de 08:00 à 12:00).
/// </summary>
public readonly record struct Plage(TimeSpan Debut, TimeSpan Fin)
{
    /// <summary>Durée de la plage en minutes (toujours positive).</summary>
    public int Minutes => (int)(Fin - Debut).TotalMinutes;
}
