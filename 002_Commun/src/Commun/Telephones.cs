using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Téléphones (module Projet) : appairage, inventaire des postes connectés par dossier, purge des codes en courts instants.
/// Lecture des connexions et écriture de l'appairage de chaque dossier directement dans sa base, sous mot de passe.
/// </summary>
public static class Telephones {
    /// <summary>Valeur de NOM inscrite à la création du code, tant qu'aucun téléphone n'a répondu.</summary>
    public const string NomEnAttente = "(en attente d'appairage)";

    /// <summary>Supprime les codes d'appairage périmés (plus de 5 min, appairage non abouti).</summary>
    public static void PurgeCodesExpires() {
        // Only unpaired rows (no key) are deleted; a row with a null DATECODE counts as expired.
        // The five-minute window matches the filters in CodesEnAttente and RepondAppairage.
        Bdd.Execute("DELETE FROM TELEPHONE WHERE (CLE IS NULL OR CLE = '') AND (DATECODE IS NULL OR DATECODE < @L)",
            ("@L", DateTime.Now.AddMinutes(-5)));
    }

    /// <summary>
    /// Crée le code en attente d'appairage : ligne TELEPHONE avec seul CODEAPPAIRAGE, puis annonce en
    /// arrière-plan les codes en attente au relais. Retourne son id et le code à saisir.
    /// </summary>
    public static (long id, string code) CreeCode() {
        // Purging first keeps stale codes out of the announcement sent to the relay just below.
        PurgeCodesExpires();
        string code = ProtocoleTelephone.NouveauCode();
        long id = Bdd.AjouteId("TELEPHONE", new Dictionary<string, object?> {
            ["NOM"] = NomEnAttente, ["CODEAPPAIRAGE"] = code, ["DATECODE"] = DateTime.Now,
        }, "IDTELEPHONE");
        // The global is read on the calling thread, so the thread announces to the address current
        // when the code was created.
        string serveur = Globales.gsAdresseServeur;
        // This is a background thread, so it does not keep the process alive, and the method
        // returns without waiting for the announcement.
        new Thread(() => ServiceLicence.AnnonceCodesRelais(serveur)) { IsBackground = true }.Start();
        return (id, code);
    }

    /// <summary>
    /// Adresse(s) joignables du serveur. Un serveur local n'est accessible ni en 127.0.0.1 (le poste du même
    /// réseau n'y voit que lui-même) ni par le nom du poste : ce sont toutes les adresses IPv4 des interfaces
    /// actives dotées d'une passerelle IPv4 (hors bouclage) qu'il faut annoncer. Sinon, l'adresse saisie
    /// telle quelle, suivie de ses adresses IPv4 résolues.
    /// </summary>
    public static List<string> AdressesServeur() {
        List<string> liste = new();
        string saisie = (Globales.gsAdresseServeur ?? "").Trim();
        // The comparison ignores case, so "LOCALHOST" or the machine name in any case also selects
        // the interface scan.
        bool local = saisie == "" || saisie.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || saisie == "127.0.0.1" || saisie.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        if (local) {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties ip = nic.GetIPProperties();
                // Adaptateur exclu s'il n'a pas de passerelle IPv4 : c'est le signe d'un adaptateur
                // virtuel (Docker, Hyper-V, vEthernet WSL…, ex. 172.17.x.x).
                if (!ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
                foreach (UnicastIPAddressInformation ua in ip.UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    liste.Add(ua.Address.ToString());
                }
            }
            // This can be empty when no active interface has an IPv4 gateway.
            return liste;
        }
        // The typed value always comes first, and callers send only the first entry
        // (FirstOrDefault), so DNS results never replace it.
        liste.Add(saisie);
        // Le nom saisi (ex. « Poste2 » hébergeant le serveur) vaut aussi par ses adresses résolues.
        try {
            // An IP literal skips DNS. A lookup failure is swallowed and leaves only the typed
            // value.
            if (!IPAddress.TryParse(saisie, out _)) {
                foreach (IPAddress ad in Dns.GetHostAddresses(saisie))
                    if (ad.AddressFamily == AddressFamily.InterNetwork && !liste.Contains(ad.ToString())) liste.Add(ad.ToString());
            }
        } catch (Exception) { }
        return liste;
    }

    /// <summary>Nom (surnom) d'un téléphone par son identifiant — vide s'il est inconnu.</summary>
    public static string Nom(string idTelephone) {
        try {
            return Convert.ToString(Bdd.Valeur("SELECT NOM FROM TELEPHONE WHERE CODETEL = @T", ("@T", idTelephone)))?.Trim() ?? "";
        } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Alias et chemin de chaque base CS dont ce poste est le serveur, le chemin étant lu dans la
    /// configuration CS du dossier.
    /// </summary>
    private static IEnumerable<(string alias, string chemin)> BasesDuServeur() {
        foreach (string n in Dossiers.Liste()) {
            if (Dossiers.Mode(n) != "CS" || !Dossiers.ServeurSurCePC(n)) continue;
            yield return (n, Outils.IniLit("FIREBIRD", "BASE", Dossiers.BaseSurServeur(n), Dossiers.FichierConfigCS(n)));
        }
    }

    /// <summary>
    /// Liste des postes connectés à chaque base de ce serveur (connexions Firebird, différenciées par
    /// MON$REMOTE_PROCESS), sous le mot de passe du serveur. Puis identité au registre TELEPHONE.
    /// </summary>
    public static List<PostesConnectes.Poste> PostesTousDossiers() {
        List<(string hote, string programme, bool soi, DateTime? depuis)> connectes = new();
        List<(string alias, string code, string nom)> registre = new();
        string mdp = MotDePasseServeur.Lit();
        // Without the server password no base can be opened, so the list is empty.
        if (mdp == "") return new();
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            try {
                using FbConnection cnx = Connexion(chemin, mdp);
                // If the OS user is null, '|' || NULL is null and COALESCE keeps the bare host.
                // Otherwise the value reads "host|user".
                using (FbCommand cmd = new("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
                    "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", cnx)) {
                    using FbDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                        connectes.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                            false, r.IsDBNull(3) ? null : r.GetDateTime(3)));
                }
                // Registre des téléphones et des postes nommés ; à défaut des tables de postes, les téléphones seuls.
                foreach (string select in new[] {
                     "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM " +
                     "FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK",
                     "SELECT 'T', CODETEL, NOM FROM TELEPHONE" }) {
                    // Rows are buffered per query, so a query that fails partway adds nothing to
                    // the registry.
                    List<(string nature, string code, string nom)> lot = new();
                    try {
                        using FbCommand cmd = new(select, cnx);
                        using FbDataReader r = cmd.ExecuteReader();
                        while (r.Read()) lot.Add((r.IsDBNull(0) ? "" : r.GetString(0).Trim(), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
                        registre.AddRange(lot);
                        // The fuller query is tried first. If it raises FbException, for example
                        // when the post tables are absent, the telephone-only query runs. The
                        // break stops a second query from adding duplicate rows.
                        break;
                    } catch (FbException) { }
                }
            } catch (Exception) { }
        }
        string soi = Dossiers.NomLogiciel;   // le nom de notre exe (sous Mono, ProcessPath est mono)
        List<PostesConnectes.Poste> postes = PostesConnectes.Liste(connectes, registre, soi);
        // Les postes monoposte déclarés rejoignent la liste.
        return PostesConnectes.Fusion(postes, PresenceMonoposte.Liste());
    }

    /// <summary>Codes d'appairage encore en attente (moins de 5 min) dans toutes les bases CS de ce serveur.</summary>
    public static List<string> CodesEnAttente() {
        List<string> codes = new();
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") return codes;
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            try {
                using FbConnection cnx = Connexion(chemin, mdp);
                using FbCommand cmd = new("SELECT CODEAPPAIRAGE FROM TELEPHONE WHERE (CLE IS NULL OR CLE = '') AND CODEAPPAIRAGE <> '' AND DATECODE >= @L", cnx);
                // This is the same five-minute window as PurgeCodesExpires, so a code listed here
                // has not yet been purged.
                cmd.Parameters.AddWithValue("@L", DateTime.Now.AddMinutes(-5));
                using FbDataReader r = cmd.ExecuteReader();
                while (r.Read()) codes.Add(r.GetString(0).Trim());
            } catch (Exception) { }
        }
        return codes;
    }

    /// <summary>
    /// The connection is returned already open, and the caller must dispose it. Pooling is off, so
    /// disposing really closes the attachment.
    /// </summary>
    private static FbConnection Connexion(string chemin, string mdp) {
        FbConnection cnx = new(new FbConnectionStringBuilder {
            DataSource = "localhost", Port = 3110, Database = chemin, UserID = "SYSDBA", Password = mdp,
            Charset = "UTF8", Dialect = 3, ServerType = FbServerType.Default, Pooling = false, ConnectionTimeout = 10,
            ApplicationName = "SOFTYGESTPROJET2-SERVICE",
        }.ToString());
        cnx.Open();
        return cnx;
    }

    /// <summary>Émet une ligne de la requête en réponse.</summary>
    private static void Ecrit(Stream flux, string ligne) {
        // Every reply is UTF-8 and newline-terminated, one line per call.
        byte[] o = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(o, 0, o.Length);
    }

    /// <summary>
    /// The length must be exact and the characters ASCII hex only. 32 characters is 16 bytes and 64
    /// is 32 bytes.
    /// </summary>
    private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Appairage d'un téléphone (identifiant, échange de clé, nom, preuve) : le code en attente dont la preuve
    /// correspond reçoit le nom, l'identifiant et une nouvelle clé, renvoyée chiffrée avec l'alias et l'adresse du serveur.
    /// </summary>
    public static void RepondAppairage(Stream flux, string arguments, bool parRelais = false) {
        string[] t = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The expected tokens are the id (32 hex), the exchange value (32 hex), the name, and the
        // proof (64 hex). Any other shape gets REFUS. Splitting on spaces means the name token
        // holds no space before decoding.
        if (t.Length != 4 || !Hexa(t[0], 32) || !Hexa(t[1], 32) || !Hexa(t[3], 64)) { Ecrit(flux, "REFUS"); return; }
        // The id and proof are upper-cased so stored CODETEL values and proof comparisons do not
        // depend on the client's case. kx is passed on as received.
        string id = t[0].ToUpperInvariant();
        string kx = t[1];
        string preuve = t[3].ToUpperInvariant();
        string nom;
        try { nom = ProtocoleTelephone.NomDepuisReseau(t[2]); }
        catch (Exception) { Ecrit(flux, "REFUS"); return; }     // nom manifestement altéré sur le câble
        if (nom == "") nom = "Téléphone";
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") { Ecrit(flux, "REFUS"); return; }
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            try {
                using FbConnection cnx = Connexion(chemin, mdp);
                // Pending codes are read fully before any write, so the reader is closed before
                // the transaction starts.
                List<(long idTel, string code)> encours = new();
                using (FbCommand cmd = new("SELECT IDTELEPHONE, CODEAPPAIRAGE FROM TELEPHONE WHERE (CLE IS NULL OR CLE = '') AND CODEAPPAIRAGE <> '' AND DATECODE >= @L", cnx)) {
                    cmd.Parameters.AddWithValue("@L", DateTime.Now.AddMinutes(-5));
                    using FbDataReader r = cmd.ExecuteReader();
                    while (r.Read()) encours.Add((Convert.ToInt64(r.GetValue(0)), r.GetString(1).Trim()));
                }
                // The pending code itself is not among the arguments. The matching row is found
                // only by recomputing the proof with each pending code.
                foreach (var (idTel, code) in encours) {
                    byte[] k = ProtocoleTelephone.CleAppairage(code, kx);
                    if (!ProtocoleTelephone.Egal(ProtocoleTelephone.Preuve(k, id, nom), preuve)) continue;
                    // A relay request is refused with NONDISTANT only after the proof matches.
                    // Non-matching attempts still end with REFUS.
                    if (parRelais && !DistanceActive(cnx)) { Ecrit(flux, "NONDISTANT"); return; }
                    // 32 random bytes give 64 hex characters, the exact length CleDistance
                    // requires.
                    string cle = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                    // Toute autre ligne de ce téléphone est supprimée avant d'inscrire l'appairage.
                    using (FbTransaction trs = cnx.BeginTransaction()) {
                        // Removing older rows for the same CODETEL leaves a single keyed row.
                        // Readers use ExecuteScalar, which takes only one row.
                        using (FbCommand nettoie = new("DELETE FROM TELEPHONE WHERE CODETEL = @T AND IDTELEPHONE <> @I", cnx, trs)) {
                            nettoie.Parameters.AddWithValue("@T", id);
                            nettoie.Parameters.AddWithValue("@I", idTel);
                            nettoie.ExecuteNonQuery();
                        }
                        // Clearing CODEAPPAIRAGE and setting CLE takes the row out of every
                        // pending-code query, so the code cannot pair twice.
                        using (FbCommand upd = new("UPDATE TELEPHONE SET NOM = @N, CODETEL = @T, CLE = @C, CODEAPPAIRAGE = '', DATEAPPAIRAGE = @D " +
                                 "WHERE IDTELEPHONE = @I", cnx, trs)) {
                            upd.Parameters.AddWithValue("@N", nom);
                            upd.Parameters.AddWithValue("@T", id);
                            upd.Parameters.AddWithValue("@C", cle);
                            upd.Parameters.AddWithValue("@D", DateTime.Now);
                            upd.Parameters.AddWithValue("@I", idTel);
                            upd.ExecuteNonQuery();
                        }
                        trs.Commit();
                    }
                    // Adresse du serveur jointe pour qu'un téléphone du même réseau puisse se connecter en direct.
                    string adresses = "";
                    try { adresses = AdressesServeur().FirstOrDefault() ?? ""; } catch (Exception) { }
                    // The plaintext is the key, alias and address separated by newlines. The
                    // address may be empty.
                    Ecrit(flux, ProtocoleTelephone.Chiffre(k, cle + "\n" + alias + "\n" + adresses));
                    // The first base with a matching code wins, and later bases are not examined.
                    return;
                }
            } catch (Exception) { }
        }
        // This is reached when no base matched, including when every base failed to open.
        Ecrit(flux, "REFUS");
    }

    /// <summary>
    /// Reconnexion d'un téléphone appairé : la première base de ce serveur qui le connaît renvoie, chiffrés par
    /// la clé d'appairage, le code de licence, le mot de passe, le chemin, l'alias, l'identifiant de relais
    /// (si les connexions distantes sont actives) et l'adresse du serveur.
    /// </summary>
    public static void RepondConnexion(Stream flux, string arguments) {
        string[] t = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Malformed input gets the same INCONNU reply as an unknown phone.
        if (t.Length != 2 || !Hexa(t[0], 32) || !Hexa(t[1], 32)) { Ecrit(flux, "INCONNU"); return; }
        string id = t[0].ToUpperInvariant();
        string kx = t[1];
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") { Ecrit(flux, "INCONNU"); return; }
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            try {
                string cle;
                bool distanceOuverte;
                using (FbConnection cnx = Connexion(chemin, mdp)) {
                    using (FbCommand c = new("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE <> ''", cnx)) {
                        c.Parameters.AddWithValue("@T", id);
                        cle = Convert.ToString(c.ExecuteScalar())?.Trim() ?? "";
                    }
                    // The remote flag is only queried once a key has been found.
                    distanceOuverte = cle != "" && DistanceActive(cnx);
                }
                // The connection is already disposed here, before moving on to the next base.
                if (cle == "") continue;
                string adresses = "";
                try { adresses = AdressesServeur().FirstOrDefault() ?? ""; } catch (Exception) { }
                // There are six newline-separated fields in a fixed order. The relay id stays as
                // an empty field when remote access is off, so later positions do not shift.
                string reponse = Licence.CSVerifieCode1() + "\n" + mdp + "\n" + chemin + "\n" + alias + "\n" + (distanceOuverte ? RelaisPC.IdRelais : "") + "\n" + adresses;
                // The reply key is derived from the stored pairing key and this request's kx, not
                // from the stored key alone.
                Ecrit(flux, ProtocoleTelephone.Chiffre(ProtocoleTelephone.CleConnexion(Convert.FromHexString(cle), kx), reponse));
                return;
            } catch (Exception) { }
        }
        Ecrit(flux, "INCONNU");
    }

    /// <summary>
    /// Indicateur propre au dossier lui-même (table PARAMTEL) : active les connexions distantes
    /// (téléphones et logiciel) sur ce dossier.
    /// </summary>
    public static bool DistanceDossier {
        get {
            // A missing row or a null value becomes 0, giving false, and query errors also give
            // false.
            try { return Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 DISTANCE FROM PARAMTEL") ?? 0) == 1; }
            catch (Exception) { return false; }
        }
        set {
            // PARAMTEL is treated as a single-row table: insert when empty, otherwise update every
            // row.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PARAMTEL") ?? 0) == 0)
                Bdd.Execute("INSERT INTO PARAMTEL (DISTANCE) VALUES (@D)", ("@D", value ? 1 : 0));
            else Bdd.Execute("UPDATE PARAMTEL SET DISTANCE = @D", ("@D", value ? 1 : 0));
        }
    }

    private static bool DistanceActive(FbConnection cnx) {
        try {
            using FbCommand c = new("SELECT FIRST 1 DISTANCE FROM PARAMTEL", cnx);
            // Only the exact value 1 enables remote access.
            return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
        } catch (Exception) { return false; }
    }

    /// <summary>Ce poste sert aux connexions distantes (téléphones, logiciel) ?</summary>
    public static bool DistanceActiveSurCePC() {
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") return false;
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            // This stops at the first base with remote access enabled.
            try { using FbConnection cnx = Connexion(chemin, mdp); if (DistanceActive(cnx)) return true; } catch (Exception) { }
        }
        return false;
    }

    /// <summary>Connexion Firebird vers le premier dossier du poste qui sert aux connexions distantes et partage ce téléphone appairé — null sinon.</summary>
    public static FbConnection? ConnexionDuTelephone(string idTel) {
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") return null;
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            FbConnection? cnx = null;
            try {
                cnx = Connexion(chemin, mdp);
                if (DistanceActive(cnx)) {
                    using FbCommand c = new("SELECT COUNT(*) FROM TELEPHONE WHERE CODETEL = @T AND CLE <> ''", cnx);
                    c.Parameters.AddWithValue("@T", idTel);
                    // The open connection goes to the caller, who must dispose it. Every other
                    // path reaches the Dispose below, including an exception after opening.
                    if (Convert.ToInt32(c.ExecuteScalar()) > 0) return cnx;
                }
            } catch (Exception) { }
            cnx?.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Clé d'appairage du téléphone idTel, prise dans la première base de ce serveur ouverte aux connexions
    /// distantes qui le connaît — null sinon.
    /// </summary>
    public static byte[]? CleDistance(string idTel) {
        string mdp = MotDePasseServeur.Lit();
        if (mdp == "") return null;
        foreach ((string alias, string chemin) in BasesDuServeur()) {
            try {
                using FbConnection cnx = Connexion(chemin, mdp);
                if (!DistanceActive(cnx)) continue;
                using FbCommand c = new("SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE <> ''", cnx);
                c.Parameters.AddWithValue("@T", idTel);
                string h = Convert.ToString(c.ExecuteScalar())?.Trim() ?? "";
                // Only a 64-character value, the 32 bytes written at pairing, is accepted. Other
                // lengths or non-hex content fall through to the next base.
                if (h.Length == 64) return Convert.FromHexString(h);
            } catch (Exception) { }
        }
        return null;
    }
}
