using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Texte brut d'un contenu qui peut être au format RTF : tout usage en lecture seule (grille, comparaison,
/// vérification) doit voir le texte et non son balisage.
/// </summary>
public static class TexteRtf {
    /// <summary>Contenu au format RTF (balise en tête, espaces initiaux tolérés).</summary>
    public static bool EstRtf(string? s) => !string.IsNullOrEmpty(s) && s.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal);

    /// <summary>Texte sans les balises ; le contenu brut est rendu tel quel si le RTF est refusé.</summary>
    public static string EnTexte(string? s) {
        // Non-RTF text passes through unchanged; null gives an empty string.
        if (!EstRtf(s)) return s ?? "";
        // The control parses the markup; RTF it rejects raises ArgumentException and the raw
        // content is returned.
        try { using RichTextBox rt = new(); rt.Rtf = s!; return rt.Text; }
        catch (ArgumentException) { return s!; }
    }
}
