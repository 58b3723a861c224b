namespace CalculProjet;

/// <summary>
/// L'enchainement entre deux étapes, avec un décalage :
/// <list type="bullet">
///   <item><description><paramref name="DecalageMinutes"/> = 0 : l'étape suivante démarre à la fin de la précédente</description></item>
///   <item><description><paramref name="DecalageMinutes"/> > 0 : temps mort entre les deux</description></item>
///   <item><description><paramref name="DecalageMinutes"/> &lt; 0 : l'étape suivante commence avant que la précédente ne soit finie</description></item>
/// </list>
/// </summary>
public sealed partial record Enchainement;
