namespace CalculProjet;

/// <summary>Entités de l'arbre, telles que le code applicatif les définit.</summary>
/// <param name="Avant"> l'étape "Avant" doit se terminer avant le début de l'étape suivante.</param>
/// <param name="Apres">L'étape "suivante" de l'étape <paramref name="Avant"/></param>
/// <param name="DecalageMinutes">On peut avoir besoin de placer une marge entre deux tâches. Cette marge est décomptée en temps de travail, donc pas forcément en minutes perdues au final. S'il n'est pas nul, il permet de "tasser" la seconde si elle est à au plus <paramref name="DecalageMinutes"/>(en temps de travail) de la fin de la première.</param>
public sealed partial record Enchainement(long Avant, long Apres, int DecalageMinutes = 0);

/// <summary>
/// Projet and Etape together identify the step. Conflits uses both to avoid pairing a step with
/// itself.
/// </summary>
public sealed record Occupation(long Projet, long Etape, long Intervenant,
    DateTime Debut, DateTime Fin);

public sealed partial record Intervenant(long Id, Horaires? HorairesPropres = null);
