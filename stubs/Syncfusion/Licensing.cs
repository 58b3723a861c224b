// Stand-in : Syncfusion.Licensing.SyncfusionLicenseProvider de Syncfusion Essential Studio (produit payant,
// non servi ici). La remplaçante ne contient aucun code de Syncfusion : il n'y a rien à débloquer,
// la clé n'est ni vérifiée ni gardée.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Enregistre la clé de licence Syncfusion (sans objet ici).</summary>
        public static void RegisterLicense(string licenseKey) { }
    }
}
