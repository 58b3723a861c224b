namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre de patience de la synchronisation avec DECANTE : seul le texte diffère de
/// <see cref="Fen_Jauge"/>, la mise en forme est héritée.
/// </summary>
public class Fen_JaugeDECANTE : Fen_Jauge
{
    public Fen_JaugeDECANTE() : base("Synchronisation avec DECANTE...") { }

    /// <summary>
    /// Goes through the inherited Affiche helper, so display behaviour matches Fen_Jauge.
    /// </summary>
    public static Fen_JaugeDECANTE OuvreFille(IWin32Window parent) => Affiche(new Fen_JaugeDECANTE(), parent);
}
