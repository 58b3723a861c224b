/*
 * Shows a modeless wait window while ticket integrity is checked. The constructor gives the base
 * class a long window title, a 629×178 size and a three-paragraph message placed in the zone at
 * 6,50 (617×122). OuvreFille shows and refreshes a new instance over the parent.
 */
namespace ZalriTix.Fenetres;

/// <summary>Patience pendant le contrôle d'intégrité des tickets sur la période sélectionnée.</summary>
public class FEN_AttenteIntegrite : FenetreAttente
{
    /// <summary>
    /// Each pair of RC in the message leaves a blank line between its paragraphs.
    /// </summary>
    private static readonly string RC = Environment.NewLine;

    public FEN_AttenteIntegrite()
        : base("Telralor parcours tous les enregistrements des tickets de caisse pour la période sélectionnée et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases", 629, 178,
              "Le logiciel parcourt tous les enregistrements des tickets de caisse pour la période sélectionnée," + RC + RC +
              "et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases par un moyen externe..." + RC + RC +
              "Les bases de données TICKET et LIGNETICKET sont contrôlées.",
              new Rectangle(6, 50, 617, 122))
    { }

    /// <summary>
    /// Returns right after Show and Refresh; nothing here closes the window.
    /// </summary>
    public static FEN_AttenteIntegrite OuvreFille(IWin32Window parent) => OuvreFille(new FEN_AttenteIntegrite(), parent);
}
