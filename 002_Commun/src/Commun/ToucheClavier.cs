namespace ZalriTix.Commun;

/// <summary>Touche du clavier virtuel (ClavierTactile) : sa note dit ce qu'elle fait (CHAR, BACKSPACE, KEYDOWN, CAPSLOCK, RETURN).</summary>
public class ToucheClavier : Button
{
    /// <summary>Action de la touche et ses caractères, séparés par [LIB].</summary>
    public string Note { get; set; } = "";

    public ToucheClavier()
    {
        TabStop = false;    // le focus reste au champ de destination
    }
}
