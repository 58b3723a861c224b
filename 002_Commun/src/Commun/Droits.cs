/*
 * Checks a user's groupware rights: a user with no groupware id has every right, while other users
 * read the right from their groupware row, and Autorise shows a message when it is refused.
 */
using ZalriTix.Fenetres;

namespace ZalriTix.Commun
{
    public static class Droits
    {
        private static readonly HashSet<string> DroitsConnus = [.. Fiche_GROUPWARE.Cases.Select(c => c.Nom)];

        public static bool VerifGroupware(string droit, long utilisateur = 0)
        {
            var r = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", utilisateur != 0 ? utilisateur : Globales.gnUtilisateur);
            if (r is null) return false;
            long idGw = r["IDGROUPWARE"] is DBNull ? 0 : Convert.ToInt64(r["IDGROUPWARE"]);
            // A null or zero IDGROUPWARE allows every right, including the three refused just
            // below.
            if (idGw == 0) return true;
            if (droit == "P_GROUPWARE" || droit == "P_PERSONNE" || droit == "P_PASSWORD") return false;
            if (droit == null || !DroitsConnus.Contains(droit)) return false;
            var v = Bdd.Valeur("SELECT " + droit + " FROM GROUPWARE WHERE IDGROUPWARE = @G", ("@G", idGw));
            // Only a stored 1 grants the right; a null value or no groupware row refuses it.
            return v is not null && v != DBNull.Value && Convert.ToInt32(v) == 1;
        }

        /// <summary>Autorisation d'acces a une action soumise a droit : message bref si refuse.</summary>
        public static bool Autorise(string droit)
        {
            if (VerifGroupware(droit)) return true;
            Outils.Info("Vous n'avez pas les droits nécessaires pour réaliser cette action."); return false;
        }
    }
}
