namespace ZalriTix.Commun;

/// <summary>
/// Case à cocher du thème, dérivée de CheckBox.
/// </summary>
public class CaseCadre : CheckBox
{
    /// <summary>
    /// Adds no setup of its own; the box behaves exactly as a CheckBox.
    /// </summary>
    public CaseCadre()
    {
    }
}
