using System.Security.Cryptography;

namespace ZalriTix.Commun
{
    internal static class Secrets
    {
        /// <summary>Le code logiciel.</summary>
        public const string ValeurLogiciel = "7789";
    }
}
