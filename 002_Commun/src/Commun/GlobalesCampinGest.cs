namespace ZalriTix.Commun;

/// <summary>
/// Variables globales publiques de CampinGest (identité et infos du camping).
/// </summary>
public static class GlobalesCampinGest
{
    /// <summary>
    /// Nom du camping.
    /// </summary>
    public static string gsNomCamping = string.Empty;    
}
