namespace ZalriTix.Commun;

/// <summary>
/// Une feuille de papier à dessiner : la surface de la page (celle de l'imprimante, ou d'une image),
/// mesurée en millimètres depuis son coin haut-gauche, et la résolution du périphérique en dpi.
/// </summary>
public sealed class Feuille
{
    public readonly Graphics G;
    public readonly float Dpi;

    public Feuille(Graphics g, float dpi)
    {
        G = g;
        Dpi = dpi;
        G.PageUnit = GraphicsUnit.Millimeter;
        G.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    }
}
