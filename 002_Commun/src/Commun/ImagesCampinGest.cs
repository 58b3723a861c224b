using System.Drawing;

namespace ZalriTix.Commun;

/// <summary>
/// Chargement des images du thème.
/// </summary>
public static class ImagesCampinGest
{
    /// <summary>
    /// Charge un PNG composite du theme.
    /// nbEtats=0 detecte le nombre d'etats a partir du rapport
    /// largeur/hauteur (PNG de 1, 2, 3, 4... etats selon les boutons).
    /// </summary>
    public static Image? Charge(string nomFichier, int nbEtats = 0)
    {
        // Detection du nombre d'etats : un PNG N etats est N fois plus large
        if (nbEtats <= 0)
        {
            // Stays at 1 when the file is missing, unreadable or not a strip.
            nbEtats = 1;
            try
            {
                string chemin = Path.Combine(Parametres.DossierImages, nomFichier);
                if (File.Exists(chemin))
                {
                    // Disposed right after measuring, as Image.FromFile locks the file until then.
                    using var raw = Image.FromFile(chemin);
                    // Only an exact multiple wider than tall counts: 300x100 gives 3 states, while
                    // 250x100 or a square image stays at 1.
                    if (raw.Height > 0 && raw.Width > raw.Height && raw.Width % raw.Height == 0)
                        nbEtats = raw.Width / raw.Height;
                }
            }
            catch
            {
            }
        }
        return Theme.ChargeImage(nomFichier, nbEtats);
    }
}
