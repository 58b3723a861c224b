namespace ZalriTix.Commun;

/// <summary>
/// La présence d'un poste monoposte : le poste s'annonce régulièrement au
/// service local, qui garde les annonces récentes.
/// </summary>
public static class PresenceMonoposte
{
    public const string Entete = "TELRALOR-PRESENCE";
    public const string EnteteFin = "TELRALOR-PRESENCE-FIN";

    /// <summary>
    /// La clé de ce poste : nom de l'ordinateur et compte Windows.
    /// </summary>
    public static string Cle =>
        "PC|" + Environment.MachineName.ToUpperInvariant() + "|" + Environment.UserName.ToUpperInvariant();

    /// <summary>Le nom tel qu'affiché dans la liste.</summary>
    public static string Appareil
    {
        get { var h = Environment.MachineName;
            return (h.StartsWith("PC", StringComparison.OrdinalIgnoreCase) ? h : "PC " + h) +
                " (" + Environment.UserName + ", monoposte)"; }
    }

    /// <summary>Le poste de cet ordinateur, tel qu'annoncé au service.</summary>
    public static PostesConnectes.Poste Poste(bool cetAppareil) =>
        new(Cle, Appareil, Collaborateur(), cetAppareil, Depuis);

    private static string Collaborateur()
    {
        try
        {
            // Any lookup failure gives an empty collaborateur.
            return System.Convert.ToString(Bdd.Valeur(
                "SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P",
                ("@P", Globales.gnUtilisateur)))?.Trim() ?? "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>La minuterie des annonces, une seule par processus.</summary>
    private static System.Threading.Timer? _minuterie;

    /// <summary>
    /// Annonce le poste toutes les minutes, et sa fin à l'arrêt du logiciel.
    /// </summary>
    public static void Demarre()
    {
        if (_minuterie != null) return;
        // The first announce goes out at once, then one every 60 seconds.
        _minuterie = new System.Threading.Timer(_ => Signale(), null, 0, 60_000);
        Application.ApplicationExit += (_, _) => Arrete();
    }

    private static void Signale()
    {
        // A failed announce is dropped; the next tick tries again.
        try { ServiceLicence.EnvoieLigne("localhost", Entete + " " + PostesConnectes.Ligne(Poste(false))); }
        catch (Exception) { }
    }

    private static void Arrete()
    {
        _minuterie?.Dispose();
        try { ServiceLicence.EnvoieLigne("localhost", EnteteFin + " " + Cle); }
        catch (Exception) { }
    }

    /// <summary>Une annonce reçue, côté service.</summary>
    public static void Recoit(string demande)
    {
        lock (Presents)
        {
            // The end header also begins with the announce header, so it must be tested first;
            // anything else is taken to start with Entete and a space.
            if (demande.StartsWith(EnteteFin + " "))
            {
                Presents.Remove(demande[(EnteteFin.Length + 1)..].Trim());
                return;
            }
            var p = PostesConnectes.Lit(demande[(Entete.Length + 1)..]);
            // Seules les clés de PC sont retenues.
            if (p != null && p.Cle.StartsWith("PC|")) Presents[p.Cle] = (p, DateTime.Now);
        }
    }

    /// <summary>Les monoposte annoncés depuis moins de 3 minutes, les autres oubliés.</summary>
    public static List<PostesConnectes.Poste> Liste()
    {
        lock (Presents)
        {
            // After 3 minutes, so about three missed announces, a poste is forgotten.
            foreach (var cle in Presents.Where(kv => (DateTime.Now - kv.Value.Vu).TotalMinutes > 3)
                .Select(kv => kv.Key).ToList())
                Presents.Remove(cle);
            return Presents.Values.Select(v => v.Poste).ToList();
        }
    }

    /// <summary>
    /// Set on first use of this class and sent unchanged in every announce.
    /// </summary>
    private static readonly DateTime Depuis = DateTime.Now;
    private static readonly Dictionary<string, (PostesConnectes.Poste Poste, DateTime Vu)> Presents =
        new(StringComparer.OrdinalIgnoreCase);
}
