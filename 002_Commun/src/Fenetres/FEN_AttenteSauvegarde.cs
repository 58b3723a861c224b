/*
 * Shows a modeless wait window during backup or restore, with a 566×130 size and a two-paragraph
 * message in the zone at 33,49 (499×73).
 */
namespace ZalriTix.Fenetres;

/// <summary>
/// Patience pendant la sauvegarde ou la restauration des bases.
/// </summary>
public class FEN_AttenteSauvegarde : FenetreAttente
{
    public FEN_AttenteSauvegarde()
        : base("Sauvegarde/restauration des bases de données en cours...", 566, 130,
              "Sauvegarde ou restauration des bases de données en cours." + Environment.NewLine + Environment.NewLine +
              "Veuillez patienter quelques instants....",
              new Rectangle(33, 49, 499, 73))
    { }

    /// <summary>
    /// Shows, refreshes and returns a new instance over the parent.
    /// </summary>
    public static FEN_AttenteSauvegarde OuvreFille(IWin32Window parent) => OuvreFille(new FEN_AttenteSauvegarde(), parent);
}
