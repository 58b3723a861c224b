using System.Security.Cryptography;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Holds fixed values and INI lookups; Lit falls back to an empty string when the key is
    /// absent.
    /// </summary>
    internal static class Secrets
    {
        /// <summary>Le code logiciel.</summary>
        public const string ValeurLogiciel = "7789";

        /// <summary>
        /// Un secret (clé de licence d'un composant, clé d'API...) lu dans Secrets.ini, à côté du programme,
        /// section [SECRETS] ; "" s'il n'y est pas.
        /// </summary>
        public static string Lit(string nom) => Outils.IniLit("SECRETS", nom, "", Path.Combine(AppContext.BaseDirectory, "Secrets.ini"));
    }
}
