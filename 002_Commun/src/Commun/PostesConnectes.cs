namespace ZalriTix.Commun;

/// <summary>
/// Les connexions actuelles à la base, résolues en postes - PC ou téléphone -
/// avec leur appareil et leur collaborateur.
/// </summary>
public static class PostesConnectes
{
    /// <summary>
    /// En-tête et fin de la liste des postes en lignes tabulées.
    /// </summary>
    public const string EntetePostes = "TELRALOR-POSTES";
    public const string FinPostes = "FIN";

    // Les connexions actuelles : hôte (suivi du compte Windows après '|' quand
    // il est connu), programme, 1 pour la connexion courante, date de connexion.
    public const string SqlConnexions =
        "SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
        "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS";
    public const string SqlNoms =
        "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM " +
        "FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK";
    /// <summary>
    /// Phones only, for when collaborators are not read; every poste then has an empty
    /// collaborateur.
    /// </summary>
    public const string SqlNomsSansCollaborateurs =
        "SELECT 'T', CODETEL, NOM FROM TELEPHONE";

    // Note le collaborateur et la date de connexion d'un poste, par sa clé.
    public const string SqlNote =
        "UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) " +
        "VALUES (@P, @U, @D) MATCHING (POSTE)";

    /// <summary>
    /// Tabs and line breaks become spaces so a field never splits the tab-separated line or the
    /// line itself; then it is cut to 80 characters.
    /// </summary>
    private static string Propre(string? s)
    {
        s = (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length > 80 ? s[..80] : s;
    }

    /// <summary>
    /// Une ligne : poste, appareil, collaborateur, depuis (ticks, vide sans date).
    /// </summary>
    public static string Ligne(Poste p) =>
        string.Join('\t', Propre(p.Cle), Propre(p.Appareil), Propre(p.Collaborateur),
            p.Depuis?.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");

    public static Poste? Lit(string ligne)
    {
        var c = (ligne ?? "").Split('\t');
        // A line with fewer than four fields is padded with nulls, which the next line turns into
        // "", so a line holding only a key still reads with an empty appareil, collaborateur and
        // date.
        if (c.Length < 4) Array.Resize(ref c, 4);
        foreach (ref var s in c.AsSpan()) s ??= "";
        if (c[0] == "") return null;
        // A line read back is never marked as this device.
        return new Poste(c[0], c[1], c[2], false,
            long.TryParse(c[3], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var t)
                ? new DateTime(t) : null);
    }

    /// <summary>
    /// Réunit les postes du dossier et les autres, sans doublon de clé,
    /// triés par appareil.
    /// </summary>
    public static List<Poste> Fusion(List<Poste> dossier, IEnumerable<Poste> tous)
    {
        var par = new Dictionary<string, Poste>(StringComparer.OrdinalIgnoreCase);
        // Entries from dossier are added first and win over those in tous with the same key,
        // whatever its case.
        foreach (var p in dossier) par[p.Cle] = p;
        foreach (var p in tous) if (!par.ContainsKey(p.Cle)) par[p.Cle] = p;
        return par.Values.OrderBy(p => p.Appareil, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// La clé du poste : un téléphone par son code, un PC par son hôte quand la
    /// connexion vient de notre programme ; null pour tout autre programme.
    /// </summary>
    public static string? Cle(string hote, string programme, string programmePC)
    {
        hote = (hote ?? "").Trim();
        programme = (programme ?? "").Trim();
        if (programme.StartsWith("ELMEFEN-ANDROID-", StringComparison.OrdinalIgnoreCase))
            return "TEL|" + programme["ELMEFEN-ANDROID-".Length..].ToUpperInvariant();
        // The program is reduced to its file name without extension, so "C:\App\Prog.exe" compares
        // as "Prog".
        var nom = programme.Replace('\\', '/');
        nom = nom[(nom.LastIndexOf('/') + 1)..];
        var pt = nom.LastIndexOf('.');   // sans l'extension
        if (pt > 0) nom = nom[..pt];
        if (!nom.Equals(programmePC, StringComparison.OrdinalIgnoreCase)) return null;
        // The whole host goes into the key, including any "|account", so two Windows accounts on
        // one host are two postes.
        return "PC|" + hote.ToUpperInvariant();
    }

    /// <summary>
    /// La clé de cet appareil : celle de la première connexion courante qui
    /// en a une.
    /// </summary>
    public static string? CleCourante(
        IEnumerable<(string Hote, string Programme, bool Courante, DateTime? Depuis)> connexions,
        string programmePC) =>
        connexions.Where(c => c.Courante)
            .Select(c => Cle(c.Hote, c.Programme, programmePC))
            .FirstOrDefault(c => c != null);

    public record Poste(string Cle, string Appareil, string Collaborateur, bool CetAppareil, DateTime? Depuis)
    {
        /// <summary>
        /// A date from today shows only the time, otherwise day and month too.
        /// </summary>
        public string Libelle =>
            Appareil + (Collaborateur != "" ? " : " + Collaborateur : "") +
            (Depuis is { } d ? ", depuis " + (d.Date == DateTime.Today ? d.ToString("HH:mm") : "le " + d.ToString("dd/MM HH:mm")) : "") +
            (CetAppareil ? " (cet appareil)" : "");
    }

    public static List<Poste> Liste(
        IEnumerable<(string Hote, string Programme, bool Courante, DateTime? Depuis)> connexions,
        IEnumerable<(string Type, string Code, string Nom)> noms,
        string programmePC)
    {
        var telephones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pcs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (type, code, nom) in noms)
            if (!string.IsNullOrWhiteSpace(code))
                (type == "T" ? telephones : pcs)[code.Trim()] = (nom ?? "").Trim();

        var postes = new Dictionary<string, Poste>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in connexions)
        {
            var cle = Cle(c.Hote, c.Programme, programmePC);
            if (cle == null) continue;
            // Several connections with one key make one poste: it is this device if any of them is
            // current, and it keeps the latest date.
            if (postes.TryGetValue(cle, out var p))
                postes[cle] = p with { CetAppareil = p.CetAppareil || c.Courante,
                    Depuis = c.Depuis is { } d1 && (p.Depuis == null || d1 > p.Depuis) ? c.Depuis : p.Depuis };
            else
            {
                string appareil;
                if (cle.StartsWith("PC|"))
                {
                    // L'hôte peut être suivi du compte Windows (après '|').
                    var hote = (c.Hote ?? "").Trim();
                    var windowsUser = "";
                    var ps = hote.IndexOf('|');
                    if (ps >= 0) { windowsUser = hote[(ps + 1)..].Trim(); hote = hote[..ps].Trim(); }
                    // Le compte Windows, quand il est connu, suit le nom du poste.
                    appareil = (hote.StartsWith("PC", StringComparison.OrdinalIgnoreCase) ? hote : "PC " + hote) +
                        (windowsUser != "" ? " (" + windowsUser + ")" : "");
                }
                else
                {
                    // Only "PC|" and "TEL|" keys reach here, so this drops "TEL|".
                    var code = cle[4..];
                    // Un code absent de TELEPHONE reste le code seul.
                    var nom = telephones.TryGetValue(code, out var nomTel) && nomTel != "" ? nomTel : code;
                    // A phone named "PC ..." is a PC connected remotely.
                    appareil = nom.StartsWith("PC ", StringComparison.OrdinalIgnoreCase)
                        ? nom + " (à distance)"
                        : "Téléphone " + nom;
                }
                // Collaborators are matched on the full key, as POSTE is written by SqlNote, so a
                // "P" row must hold "PC|..." or "TEL|...".
                postes[cle] = new Poste(cle, appareil, pcs.TryGetValue(cle, out var col) ? col : "",
                    c.Courante, c.Depuis);
            }
        }
        return postes.Values.OrderBy(p => p.Appareil, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
