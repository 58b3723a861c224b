namespace CalculProjet;

/// <summary>
/// Le résultat d'un déplacement : puisqu'on ne repousse que les étapes qui
/// débutaient au moment où on a déplacé la première, il s'agit en fait des étapes
/// de gauche à droite dans le temps après déplacement(et dans l'arbre aussi).
/// 
/// La première fois on repousse en raison du <see cref="Enchainement"/>
/// alors qu'ensuite il s'agit de faire suivre les repoussées successives.
/// </summary>
public sealed class ResultatDeplacement
{
    /// <summary>
    /// Each key appears at most once.
    /// </summary>
    public Dictionary<long, (DateTime nouveau, int minutes)> Changements { get; } = [];
    public List<Enchainement> ChevauchementsVerrouillees { get; } = [];
    /// <summary>
    /// The key pair is ordered, so (x, y) and (y, x) are separate entries.
    /// </summary>
    public Dictionary<(long avant, long apres), int> Decalages { get; } = [];
}
