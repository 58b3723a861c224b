namespace CalculProjet;

/// <summary>Entités de l'arbre, telles que le code applicatif les définit.</summary>
public sealed class Etape
{
    public long Id { get; set; }
    public long? Groupe { get; set; }
    public TypeEtape Type { get; set; }

    /// <summary>Date de début planifiée.</summary>
    public DateTime Debut { get; set; }

    /// <summary>Durée en minutes</summary>
    public int DureeMinutes { get; set; }

    /// <summary>
    /// Etape verrouillée, son interval doit être mieux respecté que les
    /// decalages classiques, pour le moins verrouillés.
    /// </summary>
    public bool Verrouillee { get; set; }

    public long[] Intervenants { get; set; } = [];

    public Etape Copie() => (Etape)MemberwiseClone();
}

/// <param name="Avant"> l'étape "Avant" doit se terminer avant le début de l'étape suivante.</param>
/// <param name="Apres">L'étape "suivante" de l'étape <paramref name="Avant"/></param>
/// <param name="DecalageMinutes">On peut avoir besoin de placer une marge entre deux tâches. Cette marge est décomptée en temps de travail, donc pas forcément en minutes perdues au final. S'il n'est pas nul, il permet de "tasser" la seconde si elle est à au plus <paramref name="DecalageMinutes"/>(en temps de travail) de la fin de la première.</param>
public sealed record Enchainement(long Avant, long Apres, int DecalageMinutes = 0);

public sealed record Occupation(long Projet, long Etape, long Intervenant,
    DateTime Debut, DateTime Fin);

public sealed record Intervenant(long Id, Horaires? HorairesPropres = null);
