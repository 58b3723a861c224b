using System.Linq;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Utilitaires autour des coordonnées saisies dans les fiches.</summary>
    internal static class Coordonnees
    {
        /// <summary>Brancher sur le départ du champ code postal : dès qu'il
        /// compte cinq chiffres et que la ville est vide, on va chercher la
        /// ville.</summary>
        public static void VilleParCodePostal(System.Windows.Forms.IWin32Window parent,
            ChampSaisie cp, ChampSaisie ville)
        {
            // Runs on leaving the postal code field. The lookup fires only for exactly five digits
            // and an empty city, so a typed city is never replaced.
            cp.Saisie.Leave += (s, e) =>
            {
                string code = cp.Valeur.Trim();
                if (code.Length == 5 && code.All(char.IsDigit) && ville.Valeur.Trim() == "")
                {
                    // Any failure is silently ignored and both fields stay editable.
                    try { CodesPostauxFrance.Recherche(parent, cp, ville, true); }
                    catch (System.Exception) { /* en cas d'échec, la saisie reste libre */ }
                }
            };
        }
    }
}
