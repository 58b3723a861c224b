namespace ZalriTix.Commun;

/// <summary>L'application web des téléphones (PWA), servie par la passerelle du PC serveur (PasserellePwa).</summary>
public static class AppWeb
{
    /// <summary>
    /// Vrai si la passerelle de l'application web est installée sur ce PC (elle y a écrit son identifiant) :
    /// le code d'appairage s'affiche alors aussi en QR code, à lire avec le téléphone.
    /// </summary>
    public static bool Allumee => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOFTYGESTPWA", "passerelle-SOFTYGESTPROJET2.id"));
}
