/*
 * Serves one device link over a WebSocket. DerouleAsync reads a plain greeting carrying the device
 * id and a one-time random value, looks up the paired device key and derives a per-connection key
 * from it. It then either handles a removal request, or opens the Firebird dossier and loops over
 * encrypted, numbered requests. Each request is decrypted, checked against the last accepted
 * number, dispatched through Traite and answered encrypted with the same number. The database
 * connection, logged-in collaborator, rights and any document transfer live in instance fields,
 * while two static maps are shared by every session: the live link per device and every
 * device/random pair already used.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CalculProjet;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa;

/// <summary>
/// One instance per accepted socket. DerouleAsync awaits each reply before reading the next
/// message, so requests on one link are handled strictly in turn. A newer session for the same
/// device may abort and dispose this one from another task.
/// </summary>
public sealed class SessionAppareil : IDisposable
{
    /// <summary>
    /// A null location becomes empty. Refus then treats it like any value other than "BUREAU" or
    /// "APPLE", and the refusal log prints it as an unknown location.
    /// </summary>
    public SessionAppareil(WebSocket ws, string lieu) { _ws = ws; _lieu = lieu ?? ""; }
    private readonly WebSocket _ws;
    /// <summary>
    /// Per-connection key built in DerouleAsync from the device key and the greeting's random
    /// value. Every encrypted reply and request on the link uses it, so it must be set before
    /// EnvoieAsync is first called.
    /// </summary>
    private byte[]? _cle;
    /// <summary>
    /// Set only by Ouvre, after the licence count passes. While it is null, DerouleAsync stops
    /// after sending its first reply.
    /// </summary>
    private FbConnection? _cnx;
    /// <summary>
    /// Highest request number accepted so far. It starts at 0, so the first request must carry n of
    /// at least 1.
    /// </summary>
    private long _dernier;
    /// <summary>
    /// PECLEUNIK of the identified collaborator, or 0 when nobody is identified. Traite refuses
    /// every operation after the login group while it is 0.
    /// </summary>
    private long _collaborateur;
    /// <summary>
    /// Rights loaded by Droits at login. Null means every right is granted. An empty object means
    /// the person points to a group that was not found, so every Droit check fails.
    /// </summary>
    private JsonNode? _droits;
    private const string MessageDroit = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";

    /// <summary>
    /// True only when the licence version read in Ouvre ends in "_" followed by an integer. That
    /// integer is stored in _ql and used as the seat limit.
    /// </summary>
    private bool _active;
    private int _ql;
    private readonly string _lieu; // "BUREAU" ou "APPLE" (relais privé d'Apple)
    /// <summary>
    /// Upper-case hex device id taken from the greeting. It stays empty until the greeting is
    /// accepted, and Dispose skips the map removal while it is empty.
    /// </summary>
    private string _idTel = "";
    private string _nomCollaborateur = "";
    /// <summary>
    /// Completed by Dispose. RunContinuationsAsynchronously stops a newer session waiting in
    /// RemplaceAncienneAsync from resuming inline inside this Dispose call.
    /// </summary>
    private readonly TaskCompletionSource _rendue = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// French comparison that ignores case and accents, so "élise" and "Elise" compare equal and
    /// sort together.
    /// </summary>
    private static readonly StringComparer Alpha = StringComparer.Create(Fr, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
    // Une liaison par téléphone : s'il se reconnecte, la précédente est coupée.
    private static readonly ConcurrentDictionary<string, SessionAppareil> Actives = new();
    // L'aléa d'un appareil ne sert qu'à une connexion : une connexion enregistrée puis rejouée n'est pas obéie.
    private static readonly ConcurrentDictionary<string, byte> AleasVus = new();
    /// <summary>
    /// Used for project ids turned into JSON keys and for ISO-style date text.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public void Dispose()
    {
        // A failure while closing the connection is ignored, so the map removal and the completion
        // signal below still happen.
        try { _cnx?.Dispose(); } catch (Exception) { }
        _cnx = null;
        // The KeyValuePair overload removes the entry only while it still maps to this instance.
        // Disposing an old, replaced link therefore never evicts the newer link for the same
        // device.
        if (_idTel != "") Actives.TryRemove(new(_idTel, this));
        // Wakes a newer session waiting in RemplaceAncienneAsync. TrySetResult makes a second
        // Dispose call harmless.
        _rendue.TrySetResult();
    }

    // Inscrit le collaborateur dans POSTECONNECTE, pour le poste de cette connexion.
    private void NoteCollaborateur(long pecleunik)
    {
        // Any failure is swallowed. A login still succeeds when the poste cannot be recorded.
        try
        {
            // One entry per database attachment: host with OS user, client process, whether it is
            // this connection, and when it was opened.
            var postes = new List<(string Host, string Process, bool EstMoi, DateTime? Ouvert)>();
            using (var c = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", _cnx!))
            using (var r = c.ExecuteReader())
                while (r.Read())
                    postes.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r.GetValue(2)) == 1, r.IsDBNull(3) ? null : r.GetDateTime(3)));
            // PostesConnectes.CleCourante picks the key that identifies this connection among the
            // attachments. When it returns null, nothing is written.
            var cle = PostesConnectes.CleCourante(postes, "SOFTYGESTPROJET2");
            if (cle == null) return;
            // MATCHING (POSTE) keeps a single row per poste. A new login on the same poste
            // replaces the collaborator and the date.
            using (var u = new FbCommand("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) VALUES (@P, @U, @D) MATCHING (POSTE)", _cnx!))
            {
                u.Parameters.AddWithValue("@P", cle);
                u.Parameters.AddWithValue("@U", pecleunik);
                u.Parameters.AddWithValue("@D", DateTime.Now);
                u.ExecuteNonQuery();
            }
        }
        catch (Exception) { }
    }

    // Les postes de tous les dossiers : le dossier du serveur, complété par les sessions locales.
    private JsonObject ListePostes()
    {
        // Merges the attachments of this dossier with the sessions reported by the local server.
        var postes = PostesTousDossiers(Postes(_cnx!));
        var liste = new JsonArray();
        foreach (var p in postes) liste.Add(new JsonObject { ["libelle"] = p.Libelle, ["moi"] = p.CetAppareil });
        // "licences" counts every poste, including this device. "maxi" is the seat limit only with
        // an active licence; otherwise it is 0 and "demo" is true.
        return new() { ["ok"] = true, ["liste"] = liste, ["licences"] = postes.Count, ["maxi"] = _active ? _ql : 0, ["demo"] = !_active };
    }

    /// <summary>
    /// Every SQL text in the planning and document operations goes through here. Text parameters
    /// get an explicit CAST, and a null value is sent as DBNull.
    /// </summary>
    private FbCommand Cmd(string sql, params (string Nom, object? Valeur)[] p)
    {
        sql = TextesSansLimite(sql, p);
        var c = new FbCommand(sql, _cnx!);
        foreach (var (n, v) in p) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }

    // Chaque paramètre texte de 8000 caractères au plus passe par un CAST
    // en VARCHAR UTF8 à sa longueur.
    private static string TextesSansLimite(string sql, (string Nom, object? Valeur)[]? parametres)
    {
        if (parametres == null || parametres.Length == 0) return sql;
        foreach (var (nom, valeur) in parametres)
        {
            // Values that are not strings, parameters with no name, and strings over 8000
            // characters leave the SQL unchanged. An empty string still gets length 1.
            if (valeur is not string s || string.IsNullOrEmpty(nom) || s.Length > 8000) continue;
            int cols = Math.Max(1, s.Length);
            // Example: "SET COMMENTAIRE = @C WHERE IDETAPE = @E" with @C = "abc" becomes "SET
            // COMMENTAIRE = CAST(@C AS VARCHAR(3) CHARACTER SET UTF8) WHERE …". The lookahead
            // keeps "@C" from matching the start of "@CX". The lookbehinds skip a name preceded by
            // a word character, "@" or "$", or already directly inside "CAST(". Matching ignores
            // case.
            sql = Regex.Replace(sql, @"(?<![\w@$])(?<!CAST\()" + Regex.Escape(nom) + @"(?![\w$])", "CAST(" + nom + " AS VARCHAR(" + cols + ") CHARACTER SET UTF8)", RegexOptions.IgnoreCase);
        }
        return sql;
    }

    // --- Requêtes : texte lu tel quel ---
    private static string S(FbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))!.Trim();

    /// <summary>
    /// Null reads as 0.
    /// </summary>
    private static decimal M(FbDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i));

    // Quantité en fr-FR, sans zéros forcés : ".###" — .NET arrondit à 3 décimales le reste.
    private static string Qte(decimal q) => q.ToString("0.###", Fr);

    /// <summary>
    /// Both the exact length and every character are checked. The greeting's device id and random
    /// value each need 32 hex digits.
    /// </summary>
    private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Keeps at most the first 8 characters of a device id for log lines.
    /// </summary>
    private static string Court(string id) => id.Length <= 8 ? id : id[..8];

    // --- Logiciel : le texte va chiffré de bout en bout et les dates partent en texte ISO. ---
    private JsonObject? TraiteLogiciel(string op, JsonObject d) => op switch
    {
        "contexte" => Contexte(),
        "etape" => UneEtape(Long(d, "id"), Long(d, "idProjet")),
        "pourcent" => Pourcent(Long(d, "id"), (int)Long(d, "pourcent")),
        "commente" => Commente(Long(d, "id"), Texte(d, "texte")),
        "docs" => Documents(Long(d, "idProjet"), Long(d, "idEtape")),
        "docenvoi" => DocumentEnvoi(d),
        "docmorceau" => DocumentMorceau(Texte(d, "contenu")),
        "docfin" => DocumentFin(),
        "docinfo" => DocumentInfo(Long(d, "id")),
        "doclit" => DocumentLit(Long(d, "id"), Long(d, "debut"), Long(d, "longueur")),
        "docsupprime" => DocumentSupprime(Long(d, "id")),
        _ => null, // inconnu
    };

    /// <summary>
    /// Null reads as 0.
    /// </summary>
    private static long L(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i));
    private static int E(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    /// <summary>
    /// An id of 0 is written as SQL NULL. AJOUTPAR and MODIFPAR stay empty when no collaborator is
    /// known.
    /// </summary>
    private static object Lien(long id) => id != 0 ? id : DBNull.Value;

    /// <summary>Les postes de tous les dossiers : dossier du serveur complété par les sessions locales.</summary>
    private static List<PostesConnectes.Poste> PostesTousDossiers(List<PostesConnectes.Poste> dossier)
    {
        try
        {
            // Asks the local server for the session lines, read until "FIN". A null answer keeps
            // only the dossier's own list.
            var lignes = ServeurLocal.DemandeLignes("TELRALOR-POSTES", "FIN");
            if (lignes == null) return dossier;
            // Lines that PostesConnectes.Lit cannot read come back null and are dropped before the
            // merge.
            var sessions = (from l in lignes select PostesConnectes.Lit(l) into p where p != null select p).ToList();
            return PostesConnectes.Fusion(dossier, sessions);
        }
        catch (Exception) { return dossier; }
    }

    // Collaborateurs : noms et mot de passe OUI/NON — jamais la valeur du mot de passe.
    private JsonObject Collaborateurs()
    {
        // Persons flagged as RESSOURCE are left out. "Mdp" is true when LOGIN holds anything other
        // than blanks, and the value itself is never sent.
        var liste = new List<(long Id, string Nom, bool Mdp)>();
        using (var c = new FbCommand("SELECT PECLEUNIK, NOMPRENOM, LOGIN FROM PERSONNE WHERE COALESCE(RESSOURCE, 0) = 0 ORDER BY NOMPRENOM", _cnx!))
        using (var r = c.ExecuteReader())
        {
            while (r.Read()) liste.Add((Convert.ToInt64(r.GetValue(0)), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), !r.IsDBNull(2) && r.GetString(2).Trim() != ""));
        }
        // Re-sorted with the French accent-insensitive comparer, since the database ORDER BY uses
        // the column's own collation.
        liste.Sort((a, b) => Alpha.Compare(a.Nom, b.Nom));
        var arr = new JsonArray();
        foreach (var c in liste) arr.Add(new JsonObject { ["id"] = c.Id, ["nom"] = c.Nom, ["mdp"] = c.Mdp });
        return new() { ["ok"] = true, ["liste"] = arr };
    }

    private JsonObject Login(long id, string empreinte, bool creer)
    {
        // Both an id and a password hash are required, for login and for creation alike.
        if (id == 0 || empreinte == "") throw new MessageException("Collaborateur ou mot de passe manquant.");
        string nom, enBase;
        using (var c = new FbCommand("SELECT NOMPRENOM, LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", _cnx!))
        {
            c.Parameters.AddWithValue("@P", id);
            using var r = c.ExecuteReader();
            if (!r.Read()) throw new MessageException("Ce collaborateur n'existe plus.");
            nom = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
            enBase = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        }
        // Creation is allowed only for a collaborator with no stored password.
        if (creer)
        {
            if (enBase != "") throw new MessageException("Ce collaborateur a déjà un mot de passe.");
            // The WHERE clause repeats the emptiness test. If another link stored a password
            // between the SELECT and this UPDATE, no row changes and the same refusal is raised.
            using var u = new FbCommand("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P AND (LOGIN IS NULL OR LOGIN = '')", _cnx!);
            u.Parameters.AddWithValue("@L", empreinte);
            u.Parameters.AddWithValue("@P", id);
            if (u.ExecuteNonQuery() != 1) throw new MessageException("Ce collaborateur a déjà un mot de passe.");
        }
        else if (enBase == "" || !ProtocoleTelephone.Egal(enBase, empreinte))
        {
            // A failed attempt also drops any earlier identity on this link.
            _collaborateur = 0;
            return new() { ["ok"] = false, ["mauvais"] = true, ["message"] = "Mot de passe incorrect." };
        }
        _collaborateur = id;
        _nomCollaborateur = nom;
        // Rights are loaded once per login and kept for every later Droit check.
        _droits = Droits(id);
        NoteCollaborateur(id);
        Journal.Ecrit("Appareil " + Court(_idTel) + " : collaborateur " + nom + ".");
        // DeepClone is needed because a JsonNode can have only one parent, and _droits must stay
        // detached for later checks.
        return new() { ["ok"] = true, ["nom"] = nom, ["droits"] = _droits?.DeepClone() };
    }

    // GROUPWARE du collaborateur, tous les champs à cocher ("_" dans le nom).
    // null : pas de groupware, rien n'est interdit ; groupware introuvable : tout est interdit.
    private JsonNode? Droits(long id)
    {
        // Columns whose name contains "_" are rights. Each is true only when its value converts to
        // exactly 1.
        using (var c = new FbCommand("SELECT G.* FROM PERSONNE P JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE WHERE P.PECLEUNIK = @P AND COALESCE(P.IDGROUPWARE, 0) <> 0", _cnx!))
        {
            c.Parameters.AddWithValue("@P", id);
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                var d = new JsonObject();
                for (int i = 0; i < r.FieldCount; i++)
                    if (r.GetName(i).Contains('_')) d[r.GetName(i).Trim()] = !r.IsDBNull(i) && Un(r.GetValue(i));
                return d;
            }
        }
        // Reached when the join found no row. IDGROUPWARE of 0 or null gives null (all allowed). A
        // non-zero id whose GROUPWARE row is missing gives an empty object (all denied). A missing
        // person reads as 0.
        using (var c = new FbCommand("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", _cnx!))
        {
            c.Parameters.AddWithValue("@P", id);
            return Convert.ToInt64(c.ExecuteScalar() ?? 0L) != 0 ? new JsonObject() : null;
        }
    }

    /// <summary>
    /// A value that cannot be converted counts as not granted. The string "1" converts and counts
    /// as granted.
    /// </summary>
    private static bool Un(object v) { try { return Convert.ToInt32(v) == 1; } catch (Exception) { return false; } }

    /// <summary>null : l'appareil peut se connecter.</summary>
    private string? Refus(bool distance)
    {
        // && binds tighter than ||, so the device is accepted at "BUREAU", or when remote access
        // is flagged and ServeurLocal reports a valid access key. For example, "APPLE" with remote
        // access and a valid key is accepted.
        if (_lieu == "BUREAU" || distance && ServeurLocal.CleAccesValable()) return null;
        // Le réglage se fait une fois, sur l'iPhone.
        if (_lieu == "APPLE")
            return "Votre iPhone masque sa connexion (relais privé d'Apple) : SoftyGest Projet ne peut pas savoir que vous êtes au bureau.\n\nPour l'utiliser au bureau, faites ce réglage une seule fois :\n1. Ouvrez Réglages, puis Wi-Fi.\n2. Touchez le (i) à côté du wifi du bureau.\n3. Désactivez « Limiter le suivi de l'adresse IP ».\n\nHors du bureau, l'application fonctionne avec l'accès à distance (contrat de maintenance O.2.C.).";
        return "Vous n'êtes pas connecté au wifi de l'entreprise.\n\nAu bureau : connectez votre téléphone au wifi de l'entreprise, puis touchez Réessayer.\n\nHors du bureau (chantier, domicile, 4G) : l'application fonctionne avec l'accès à distance, compris dans le contrat de maintenance O.2.C.";
    }

    /// <summary>GROUPWARE : null (pas de groupware) = tout permis ; droit absent = interdit.</summary>
    private bool Droit(string code) => _droits == null || (_droits[code]?.GetValue<bool>() ?? false);

    private JsonObject Ouvre(byte[] cleAppareil)
    {
        // A fresh random value for this exchange only. The local server's reply is encrypted with
        // a key derived from the device key and this value.
        var aleaTel = ProtocoleTelephone.NouvelAlea();
        string rep = ServeurLocal.Demande("TELRALOR-TEL-MDP " + _idTel + " " + aleaTel);
        if (rep == "" || rep == "INCONNU") throw new MessageException("Cet appareil n'est plus autorisé sur le PC serveur (il a été retiré dans le logiciel).\n\nIl faut refaire l'appairage.");
        // The decrypted reply is expected to hold, one per line, the version, the database
        // password, the database path and the dossier name.
        var infos = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cleAppareil, aleaTel), rep).Split('\n');
        if (infos.Length < 4) throw new MessageException("Réponse incomplète du PC serveur.");
        string version = infos[0], password = infos[1], chemin = infos[2], nomDossier = infos[3];
        // Licence flottante : VERSION = SOFTYGESTPROJET..._<ql> ; sans ce suffixe, démo.
        int sep = version.LastIndexOf('_');
        // Example: a version starting with the expected prefix and ending in "_5" sets _ql to 5. A
        // missing underscore or a non-numeric suffix leaves demo mode.
        _active = version.StartsWith("SOFTYGESTPROJET") && sep > 0 && int.TryParse(version[(sep + 1)..], out _ql);
        // Pooling is off, so disposing the connection really closes the attachment. That removes
        // it from MON$ATTACHMENTS and frees its seat.
        var cnx = new FbConnection(new FbConnectionStringBuilder {
            DataSource = "localhost", Port = 3110, Database = chemin, UserID = "SYSDBA",
            Password = password, Charset = "UTF8", Dialect = 3, ServerType = FbServerType.Default,
            ApplicationName = "ELMEFEN-ANDROID-" + _idTel,
            Pooling = false, ConnectionTimeout = 10,
            PacketSize = 32767,
        }.ToString());
        cnx.Open();
        // The count includes this new attachment, so Count - 1 is the others. With _ql = 3 and
        // three others connected, 3 ≥ 3 refuses. Demo mode skips the limit.
        var postes = PostesTousDossiers(Postes(cnx));
        if (_active && postes.Count - 1 >= _ql)
        {
            // The connection is closed here because _cnx is not yet set, so Dispose would not
            // close it.
            cnx.Dispose();
            throw new MessageException("Le nombre de licences flottantes disponibles est épuisé.\n\nVous ne pouvez pas vous connecter pour le moment au serveur.\n\nVeuillez essayer à nouveau plus tard.");
        }
        // Assigned only after the seat check. DerouleAsync reads it to decide whether to keep the
        // link open.
        _cnx = cnx;
        return new() { ["ok"] = true, ["logiciel"] = "PROJET", ["dossier"] = nomDossier, ["demo"] = !_active,
                       ["licences"] = postes.Count, ["maxi"] = _active ? _ql : 0 };
    }

    /// <summary>
    /// Les postes connectés au dossier (MON$ATTACHMENTS), nommés d'après TELEPHONE et
    /// POSTECONNECTE ; repli sur TELEPHONE seul.
    /// </summary>
    private static List<PostesConnectes.Poste> Postes(FbConnection cnx)
    {
        // Same attachment query as NoteCollaborateur, run on the given connection so Ouvre can use
        // it before _cnx is set.
        var postes = new List<(string Host, string Process, bool EstMoi, DateTime? Ouvert)>();
        using (var c = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", cnx))
        using (var r = c.ExecuteReader())
            while (r.Read())
                postes.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r.GetValue(2)) == 1, r.IsDBNull(3) ? null : r.GetDateTime(3)));
        // Tried in order: names from TELEPHONE and POSTECONNECTE first, then TELEPHONE alone if
        // the first query raises FbException.
        string[] requetes =
        {
            "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK",
            "SELECT 'T', CODETEL, NOM FROM TELEPHONE",
        };
        var noms = new List<(string Source, string Cle, string Nom)>();
        foreach (var requete in requetes)
        {
            try
            {
                noms.Clear();
                using var c = new FbCommand(requete, cnx);
                using var r = c.ExecuteReader();
                while (r.Read())
                    noms.Add((r.IsDBNull(0) ? "" : r.GetString(0).Trim(),
                              r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                              r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
                // Stops at the first query that reads through. If both fail, the list stays empty
                // and postes are listed without names.
                break;
            }
            catch (FbException) { noms.Clear(); }
        }
        return PostesConnectes.Liste(postes, noms, "SOFTYGESTPROJET2");
    }

    // --- Les demandes de l'appareil ---
    private JsonObject? Traite(JsonObject d)
    {
        // A missing op becomes "" and falls through to "Demande inconnue." once a login exists.
        string op = d["op"]?.GetValue<string>() ?? "";
        switch (op)
        {
            case "collaborateurs": return Collaborateurs();
            case "login": return Login(Long(d, "id"), Texte(d, "empreinte"), false);
            case "creemdp": return Login(Long(d, "id"), Texte(d, "empreinte"), true);
            // Clears identity and rights only. The database connection and the seat stay held.
            case "deconnecte": _collaborateur = 0; _droits = null; return Ok();
        }
        // Every operation below needs a successful login on this link.
        if (_collaborateur == 0) throw new MessageException("Identifiez-vous d'abord.");
        switch (op)
        {
            case "postes": return ListePostes();
        }
        return TraiteLogiciel(op, d) ?? throw new MessageException("Demande inconnue.");
    }

    private static JsonObject Ok() => new() { ["ok"] = true };
    /// <summary>
    /// A field holding the wrong JSON type makes GetValue throw. DerouleAsync reports that as a
    /// generic server error.
    /// </summary>
    private static string Texte(JsonObject d, string nom) => d[nom]?.GetValue<string>() ?? "";
    private static long Long(JsonObject d, string nom) => d[nom]?.GetValue<long>() ?? 0;

    /// <summary>La réponse, chiffrée avec la clé de la connexion.</summary>
    private Task EnvoieAsync(JsonObject o) => Relais.EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cle!, o.ToJsonString()));

    /// <summary>Une nouvelle liaison du même téléphone remplace l'ancienne : coupée,
    /// attendue 5 s au plus, puis libérée.</summary>
    private async Task RemplaceAncienneAsync()
    {
        // Loops until this session owns the device's entry in Actives.
        while (true)
        {
            if (Actives.TryAdd(_idTel, this)) return;
            // The entry may vanish between the two calls when the old link disposes itself. In
            // that case the add is simply retried.
            if (!Actives.TryGetValue(_idTel, out var ancienne)) continue;
            if (ReferenceEquals(ancienne, this)) continue;
            Journal.Ecrit("Appareil " + Court(_idTel) + " : ancienne liaison coupée (l'appareil s'est reconnecté).");
            // Aborting the old socket ends its pending read, so its DerouleAsync can finish and
            // release its resources.
            try { ancienne._ws.Abort(); } catch (Exception) { }
            // Waits at most 5 s for the old session's completion signal, then disposes it anyway.
            // Its conditional removal frees the entry for the next TryAdd.
            await Task.WhenAny(ancienne._rendue.Task, Task.Delay(5000));
            ancienne.Dispose();
        }
    }

    /// <summary>Traite les demandes qui arrivent sur la liaison jusqu'à la déconnexion.</summary>
    public async Task DerouleAsync()
    {
        // The greeting is plain text with three space-separated parts. Anything else is logged
        // with only its length, and the link ends without a reply.
        string? premier = await Relais.LitTexteAsync(_ws, 200);
        var bonjour = (premier ?? "").Split(' ');
        if (bonjour.Length != 3 || (bonjour[0] != "BONJOUR" && bonjour[0] != "ADIEU") || !Hexa(bonjour[1], 32) || !Hexa(bonjour[2], 32))
        {
            Journal.Ecrit("Navigateur : début de connexion incorrect (" + (premier == null ? "connexion fermée" : premier.Length + " caractères") + ").");
            return;
        }
        _idTel = bonjour[1].ToUpperInvariant();
        // A device not paired on this PC gives a null key. The flag says whether remote access is
        // enabled for it.
        var (cleAppareil, distance) = ServeurLocal.CleAppareil(_idTel) is (byte[] cle, bool dist) ? (cle, dist) : (null, false);
        if (cleAppareil == null)
        {
            Journal.Ecrit("Appareil " + Court(_idTel) + " : inconnu (pas appairé à un dossier de ce PC).");
            // Sent unencrypted, since no key exists for an unknown device.
            await Relais.EnvoieAsync(_ws, "INCONNU");
            return;
        }
        // The device/random pair is recorded before any other step, for ADIEU as well. Replaying
        // the same greeting is refused with no reply.
        if (!AleasVus.TryAdd(_idTel + " " + bonjour[2].ToUpperInvariant(), 0))
        {
            Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion rejouée (aléa déjà vu), refusée.");
            return;
        }
        _cle = ProtocoleTelephone.CleConnexion(cleAppareil, bonjour[2]);
        // A removal request skips the location check and never opens the dossier.
        if (bonjour[0] == "ADIEU") { await AdieuAsync(); return; }
        // Refusals are sent encrypted, because the connection key is already known.
        if (Refus(distance) is string refus)
        {
            Journal.Ecrit("Appareil " + Court(_idTel) + " : refusé hors du bureau (" + (_lieu == "" ? "lieu inconnu" : _lieu) + (distance ? ", clé d'accès distant non valable" : ", accès à distance pas coché") + ").");
            await EnvoieAsync(new() { ["ok"] = false, ["message"] = refus });
            return;
        }
        Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion (" + (_lieu == "BUREAU" ? "au bureau" : "accès à distance") + ").");
        // Runs before Ouvre, so the replaced link's database attachment is closed before seats are
        // counted.
        await RemplaceAncienneAsync();
        JsonObject reponse;
        // MessageException text goes to the device as written. Other errors are logged and their
        // message is wrapped.
        try { reponse = Ouvre(cleAppareil); }
        catch (MessageException m) { reponse = new() { ["ok"] = false, ["message"] = m.Message }; }
        catch (Exception e) { Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion impossible : " + e.Message); reponse = new() { ["ok"] = false, ["message"] = "Connexion impossible sur le PC serveur :\n\n" + e.Message }; }
        await EnvoieAsync(reponse);
        // When Ouvre failed, the error reply has been sent and the link ends here.
        if (_cnx == null) return;
        while (true)
        {
            string? brut = await Relais.LitTexteAsync(_ws, 12 * 1024 * 1024);
            // Null means the socket closed or the read ended, which ends the session.
            if (brut == null) break;
            JsonObject? d;
            // A message that cannot be decrypted or parsed ends the link without a reply.
            try { d = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, brut)) as JsonObject; }
            catch (Exception) { break; }
            // Example: after n = 5 is accepted, a request with n = 5 or n = 3 ends the link. A
            // missing n reads as 0, so it always ends the link.
            long n = d?["n"]?.GetValue<long>() ?? 0;
            if (n <= _dernier) break; // Rejeu : la demande est obéie une seule fois
            _dernier = n;
            JsonObject rep;
            try { rep = Traite(d!)!; }
            catch (MessageException m) { rep = new() { ["ok"] = false, ["message"] = m.Message }; }
            catch (Exception e) { Journal.Ecrit("Appareil " + Court(_idTel) + " : erreur (" + Operation(d) + ") " + e.GetType().Name + " : " + e.Message); rep = new() { ["ok"] = false, ["message"] = "Erreur sur le PC serveur : " + e.Message }; }
            // The reply echoes the request number so the device can pair them.
            rep["n"] = n;
            await EnvoieAsync(rep);
        }
        Journal.Ecrit("Appareil " + Court(_idTel) + " : déconnexion (licence rendue).");
    }

    /// <summary>L'appareil demande son retrait de la liste des téléphones.</summary>
    private async Task AdieuAsync()
    {
        // Expects exactly one encrypted follow-up message whose op is "adieu". Anything else ends
        // the exchange silently.
        string? brut = await Relais.LitTexteAsync(_ws, 1000);
        JsonObject? d;
        try { d = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle!, brut ?? "")) as JsonObject; }
        catch (Exception) { return; }
        if (Operation(d!) != "adieu") return;
        bool retire = ServeurLocal.RetireAppareil(_idTel);
        // Sa liaison encore ouverte est coupée : sans ça l'appareil restait compté.
        if (Actives.TryGetValue(_idTel, out var actif))
        {
            try { actif._ws.Abort(); } catch (Exception) { }
            actif.Dispose();
        }
        Journal.Ecrit("Appareil " + Court(_idTel) + " : " + (retire ? "retiré de la liste des téléphones (remplacé par un nouvel appairage)." : "retrait impossible."));
        // "ok" reports whether ServeurLocal.RetireAppareil succeeded.
        await EnvoieAsync(new() { ["ok"] = retire });
    }

    /// <summary>
    /// Any read error yields "". Used for log lines and for the "adieu" test.
    /// </summary>
    private static string Operation(JsonObject? d) { try { return d?["op"]?.GetValue<string>() ?? ""; } catch (Exception) { return ""; } }

    /// <summary>
    /// Builds the whole planning snapshot of unfinished projects: hours, closures, people, steps,
    /// assignees and links. It computes each step's end through Planning, orders steps as a tree,
    /// marks assignee conflicts, and returns everything as JSON.
    /// </summary>
    private JsonObject Contexte()
    {
        var defaut = new Horaires();
        var horaires = new Dictionary<long, Horaires>();
        using (var c = Cmd("SELECT PECLEUNIK, JOUR, DEBUT, FIN FROM HORAIRE ORDER BY PECLEUNIK, JOUR, DEBUT"))
        using (var r = c.ExecuteReader())
        {
            while (r.Read())
            {
                // HORAIRE rows with a null PECLEUNIK build the default week. Other rows build one
                // Horaires per person, created on first sight.
                var h = r.IsDBNull(0) ? defaut : horaires.TryGetValue(L(r, 0), out var trouve) ? trouve : (horaires[L(r, 0)] = new Horaires());
                // Rows that Horaires.Ajoute rejects with ArgumentException are skipped.
                try { h.Ajoute(JourSemaine(E(r, 1)), Heure(r.GetValue(2)), Heure(r.GetValue(3))); }
                catch (ArgumentException) { }
            }
        }
        var fermetures = new List<(DateOnly Du, DateOnly Au)>();
        using (var c = Cmd("SELECT DU, AU FROM FERMETURE"))
        using (var r = c.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0) && !r.IsDBNull(1)) fermetures.Add((DateOnly.FromDateTime(r.GetDateTime(0)), DateOnly.FromDateTime(r.GetDateTime(1))));
        var calendrier = new Calendrier(defaut, fermetures);

        var intervenants = new Dictionary<long, (string Nom, string Libelle)>();
        var utilises = new List<Intervenant>();
        using (var c = Cmd("SELECT PECLEUNIK, NOMPRENOM, INITIALES, COALESCE(HORAIRESPROPRES, 0) FROM PERSONNE"))
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                long id = L(r, 0);
                string nom = S(r, 1), ini = S(r, 2);
                // The short label is the initials, or the full name when no initials are set.
                intervenants[id] = (nom, ini != "" ? ini : nom);
                // Only people flagged with their own hours, and who have at least one HORAIRE row,
                // get a personal schedule in the planning.
                if (E(r, 3) == 1 && horaires.TryGetValue(id, out var h)) utilises.Add(new Intervenant(id, h));
            }

        var infos = new Dictionary<long, (string Nom, string Client, string Couleur, bool Libre)>();
        // Only unfinished projects. Colour 0 maps to the default colour, and ORDRELIBRE = 1
        // selects manual ordering.
        using (var c = Cmd("SELECT IDPROJET, NOM, CLIENT, COALESCE(COULEUR, 0), COALESCE(ORDRELIBRE, 0) FROM PROJET WHERE COALESCE(TERMINE, 0) = 0"))
        using (var r = c.ExecuteReader())
            while (r.Read()) infos[L(r, 0)] = (S(r, 1), S(r, 2), Couleur(E(r, 3)), E(r, 4) == 1);

        var lignes = new List<Ligne>();
        using (var c = Cmd("SELECT E.IDETAPE, E.IDPROJET, E.IDGROUPE, E.NOM, COALESCE(E.TYPEETAPE, 0), E.DEBUT, COALESCE(E.DUREE, 0), COALESCE(E.UNITEDUREE, 0), COALESCE(E.POURCENT, 0), COALESCE(E.VERROUILLEE, 0), COALESCE(E.ORDRE, 0) FROM ETAPE E JOIN PROJET P ON P.IDPROJET = E.IDPROJET WHERE COALESCE(P.TERMINE, 0) = 0"))
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                long idProjet = L(r, 1);
                // Steps whose project was not loaded as unfinished are skipped.
                if (!infos.TryGetValue(idProjet, out var p)) continue;
                lignes.Add(new Ligne { Id = L(r, 0), IdProjet = idProjet, IdGroupe = L(r, 2), Nom = S(r, 3),
                    Type = (TypeEtape)E(r, 4), Debut = r.IsDBNull(5) ? DateTime.Today : r.GetDateTime(5),
                    DureeMinutes = E(r, 6), Unite = E(r, 7), Pourcent = E(r, 8),
                    Verrouillee = E(r, 9) == 1, Ordre = E(r, 10), Projet = p.Nom, Couleur = p.Couleur });
            }
        // Maps each step id to the PECLEUNIK values assigned to it.
        var qui = new Dictionary<long, List<long>>();
        using (var c = Cmd("SELECT EI.IDETAPE, EI.PECLEUNIK FROM ETAPE_PERSONNE EI JOIN ETAPE E ON E.IDETAPE = EI.IDETAPE JOIN PROJET P ON P.IDPROJET = E.IDPROJET WHERE COALESCE(P.TERMINE, 0) = 0"))
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                if (!qui.TryGetValue(L(r, 0), out var l)) qui[L(r, 0)] = l = new();
                l.Add(L(r, 1));
            }
        var enchainements = new List<(Enchainement Lien, long IdProjet)>();
        using (var c = Cmd("SELECT N.IDAVANT, N.IDAPRES, COALESCE(N.DECALAGE, 0), E.IDPROJET FROM ENCHAINEMENT N JOIN ETAPE E ON E.IDETAPE = N.IDAPRES JOIN PROJET P ON P.IDPROJET = E.IDPROJET WHERE COALESCE(P.TERMINE, 0) = 0"))
        using (var r = c.ExecuteReader())
            while (r.Read()) enchainements.Add((new Enchainement(L(r, 0), L(r, 1), E(r, 2)), L(r, 3)));
        bool conflitsProjets;
        using (var c = Cmd("SELECT FIRST 1 CONFLITSPROJETS FROM PARAMDOSSIER"))
        {
            // A missing row or null counts as enabled. Conflicts between projects are hidden only
            // when the setting is 0.
            var v = c.ExecuteScalar();
            conflitsProjets = v == null || v == DBNull.Value || Convert.ToInt32(v) != 0;
        }

        var parId = new Dictionary<long, Ligne>();
        foreach (var l in lignes)
        {
            var gens = qui.TryGetValue(l.Id, out var x) ? x : new List<long>();
            // Assignee initials joined with ", " and sorted by the French comparer. Unknown ids
            // are dropped.
            l.Qui = string.Join(", ", gens.Select(i => intervenants.TryGetValue(i, out var it) ? it.Libelle : "").Where(v => v != "").OrderBy(v => v, Alpha));
            // Les noms complets, séparés par ", " (même virgule que Qui).
            l.QuiNoms = string.Join(", ", gens.Select(i => intervenants.TryGetValue(i, out var it) ? it.Nom : "").Where(n => n != "").OrderBy(n => n, Alpha));
            // Marks steps the logged-in collaborator is assigned to.
            l.Sienne = gens.Contains(_collaborateur);
            parId[l.Id] = l;
        }
        // Un planning par projet.
        var plannings = new List<Planning>();
        var etapesParProjet = new Dictionary<long, List<Ligne>>();
        foreach (var groupe in lignes.GroupBy(x => x.IdProjet))
        {
            // One Planning per project, built from its steps, its own links, the people with
            // personal hours, and the project id.
            var planning = new Planning(calendrier, groupe.Select(x => new Etape
            {
                Id = x.Id, Type = x.Type, Debut = x.Debut, DureeMinutes = x.DureeMinutes, Verrouillee = x.Verrouillee,
                Groupe = x.IdGroupe == 0 ? null : x.IdGroupe,
                Intervenants = qui.TryGetValue(x.Id, out var l) ? l.ToArray() : Array.Empty<long>(),
            }), enchainements.Where(x => x.IdProjet == groupe.Key).Select(x => x.Lien), utilises, groupe.Key);
            plannings.Add(planning);
            // Fin de chaque étape selon le planning ; pour un groupe, l'étendue de ses membres (Planning.DatesGroupe).
            foreach (var l in groupe)
                if (l.Type == TypeEtape.Groupe)
                {
                    // A group takes the span of its members when Planning has one. An empty group
                    // keeps its start and gets zero width.
                    if (planning.DatesGroupe(l.Id) is { } etendue) { l.Debut = etendue.Item1; l.Fin = etendue.Item2; }
                    else l.Fin = l.Debut; // vide : largeur nulle
                }
                else l.Fin = planning.Fin(l.Id);
            // Manually ordered projects sort by Ordre, then Id. Other projects sort by start, then
            // Ordre, then Id.
            var parParent = groupe.GroupBy(x => x.IdGroupe).ToDictionary(x => x.Key, x => infos[groupe.Key].Libre
                ? x.OrderBy(y => y.Ordre).ThenBy(y => y.Id).ToList() : x.OrderBy(y => y.Debut).ThenBy(y => y.Ordre).ThenBy(y => y.Id).ToList());
            var ordre = new List<Ligne>();
            var vus = new HashSet<long>();
            // Depth-first walk from parent 0. For example, group 10 at the top with child 11 gives
            // group 10 at level 0 and step 11 at level 1. vus keeps a step from appearing twice,
            // and steps whose parent is never reached are not output.
            void Parcours(long parent, int niveau)
            {
                if (!parParent.TryGetValue(parent, out var freres)) return;
                foreach (var f in freres)
                    if (vus.Add(f.Id))
                    {
                        f.Niveau = niveau;
                        ordre.Add(f);
                        if (f.Type == TypeEtape.Groupe) Parcours(f.Id, niveau + 1);
                    }
            }
            Parcours(0, 0);
            etapesParProjet[groupe.Key] = ordre;
        }

        // Les conflits d'intervenants (cf. Planning.Conflits), notés sur les deux étapes.
        foreach (var (a, b) in Planning.Conflits(plannings.SelectMany(p => p.Occupations()))!)
        {
            // Entre projets, seulement si le dossier le demande (PARAMDOSSIER.CONFLITSPROJETS).
            if (!conflitsProjets && a.Projet != b.Projet) continue;
            // Pairs naming a step missing from the loaded lines are ignored.
            if (!parId.TryGetValue(a.Etape, out var la) || !parId.TryGetValue(b.Etape, out var lb)) continue;
            string pour = intervenants.TryGetValue(a.Intervenant, out var it) ? it.Nom : "";
            // Adds one line per conflict in the form "name : other step · other project",
            // separated by line breaks.
            la.Conflit += (la.Conflit == "" ? "" : "\n") + pour + " : " + lb.Nom + " · " + lb.Projet;
            lb.Conflit += (lb.Conflit == "" ? "" : "\n") + pour + " : " + la.Nom + " · " + la.Projet;
        }

        var projets = new JsonArray();
        foreach (var (id, p) in infos)
        {
            // Groups are left out of durations, counts and dates.
            var etapes = etapesParProjet.TryGetValue(id, out var l) ? l.Where(e => e.Type != TypeEtape.Groupe).ToList() : new List<Ligne>();
            int duree = etapes.Sum(e => e.DureeMinutes);
            // Avancement pondéré par la durée
            int pourcent = duree == 0 ? 0 : (int)Math.Round(etapes.Sum(e => (double)e.DureeMinutes * e.Pourcent) / duree);
            // Start and end are null when the project has no plain step.
            projets.Add(new JsonObject { ["id"] = id, ["nom"] = p.Nom, ["client"] = p.Client, ["couleur"] = p.Couleur,
                ["debut"] = etapes.Count == 0 ? null : Instant(etapes.Min(e => e.Debut)), ["fin"] = etapes.Count == 0 ? null : Instant(etapes.Max(e => e.Fin)),
                ["nbEtapes"] = etapes.Count, ["pourcent"] = pourcent,
                ["nbConflits"] = etapes.Count(e => e.Conflit != "") });
        }
        var lignesJ = new JsonObject();
        foreach (var (id, e) in etapesParProjet)
        {
            var tableau = new JsonArray();
            foreach (var l in e) tableau.Add(new JsonObject { ["id"] = l.Id, ["idProjet"] = l.IdProjet, ["idGroupe"] = l.IdGroupe, ["type"] = (int)l.Type,
                ["nom"] = l.Nom, ["projet"] = l.Projet, ["qui"] = l.Qui, ["quiNoms"] = l.QuiNoms, ["conflit"] = l.Conflit, ["couleur"] = l.Couleur,
                ["debut"] = Instant(l.Debut), ["fin"] = Instant(l.Fin), ["dureeMinutes"] = l.DureeMinutes, ["unite"] = l.Unite, ["pourcent"] = l.Pourcent,
                ["niveau"] = l.Niveau, ["verrouillee"] = l.Verrouillee, ["sienne"] = l.Sienne });
            // JSON object keys must be text, so the project id is written in invariant form.
            lignesJ[id.ToString(Inv)] = tableau;
        }
        var liensJ = new JsonObject();
        foreach (var g in enchainements.GroupBy(x => x.IdProjet))
            liensJ[g.Key.ToString(Inv)] = Tableau(g, x => new JsonArray { x.Lien.Avant, x.Lien.Apres });
        // Les jours travaillés de la semaine type (indices DayOfWeek, 0 = dimanche).
        var jours = new JsonArray();
        // Day j counts as worked when the default week has at least one time range on it.
        for (int j = 0; j < 7; j++) jours.Add(defaut.Du((DayOfWeek)j).Count > 0);
        return new() { ["ok"] = true, ["projets"] = projets, ["lignes"] = lignesJ, ["liens"] = liensJ,
            ["semaine"] = jours, ["fermetures"] = Tableau(fermetures, f => new JsonArray { Jour(f.Du), Jour(f.Au) }), ["minutesJour"] = calendrier.MinutesJour };
    }

    /// <summary>
    /// Minutes precision, with no seconds and no time zone.
    /// </summary>
    private static string Instant(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm", Inv);
    private static string Jour(DateOnly j) => j.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// 0 gives the default colour. Otherwise only the low 24 bits are used, so 0x00FF8000 gives
    /// "#FF8000" and any alpha byte is dropped.
    /// </summary>
    private static string Couleur(int argb) => argb == 0 ? "#2F5D8A"
        : "#" + ((argb >> 16) & 255).ToString("X2") + ((argb >> 8) & 255).ToString("X2") + (argb & 255).ToString("X2");

    private static JsonArray Tableau<T>(IEnumerable<T> liste, Func<T, JsonNode> f)
    {
        var arr = new JsonArray();
        foreach (var x in liste) arr.Add(f(x));
        return arr;
    }

    // L'heure lue dans HORAIRE, quel que soit le type rendu par le client.
    private static TimeSpan Heure(object o) => o switch { TimeSpan t => t, TimeOnly t => t.ToTimeSpan(), DateTime t => t.TimeOfDay, _ => TimeSpan.Zero };
    /// <summary>
    /// A value of 7 maps to Sunday (0), and 1 maps to Monday.
    /// </summary>
    private static DayOfWeek JourSemaine(int jour) => (DayOfWeek)(jour % 7);

    /// <summary>
    /// A missing step gives an "absente" answer, not an error. The count covers the step's
    /// documents plus the project's documents attached to no step.
    /// </summary>
    private JsonObject UneEtape(long id, long idProjet)
    {
        string commentaire;
        using (var c = Cmd("SELECT COMMENTAIRE FROM ETAPE WHERE IDETAPE = @E", ("@E", id)))
        using (var r = c.ExecuteReader())
        {
            if (!r.Read()) return new() { ["ok"] = true, ["absente"] = true };
            // Stored line endings are sent as "\n".
            commentaire = S(r, 0).Replace("\r\n", "\n");
        }
        int docs;
        using (var c = Cmd("SELECT COUNT(*) FROM DOCUMENT WHERE IDETAPE = @E OR (IDPROJET = @P AND IDETAPE IS NULL)", ("@E", id), ("@P", idProjet)))
            docs = Convert.ToInt32(c.ExecuteScalar());
        return new() { ["ok"] = true, ["commentaire"] = commentaire, ["nbDocs"] = docs };
    }

    /// <summary>Le type de l'étape et si le collaborateur y intervient, ou null si elle n'existe plus.</summary>
    private (TypeEtape Type, bool Moi)? Infos(long id)
    {
        using (var cType = Cmd("SELECT COALESCE(TYPEETAPE, 0) FROM ETAPE WHERE IDETAPE = @E", ("@E", id)))
        {
            object? v = cType.ExecuteScalar();
            if (v == null) return null;
            var type = (TypeEtape)Convert.ToInt32(v);
            using var cMoi = Cmd("SELECT COUNT(*) FROM ETAPE_PERSONNE WHERE IDETAPE = @E AND PECLEUNIK = @P", ("@E", id), ("@P", _collaborateur));
            return (type, Convert.ToInt32(cMoi.ExecuteScalar()) > 0);
        }
    }

    private JsonObject Pourcent(long id, int pourcent)
    {
        // Only plain steps take progress. The change is allowed with CM_PROJET or M_AVANCEAUTRE,
        // or when the collaborator is assigned to the step.
        if (Infos(id) is not (var type, var moi)) return new() { ["ok"] = true, ["absente"] = true };
        if (type != TypeEtape.Etape || (!Droit("CM_PROJET") && !Droit("M_AVANCEAUTRE") && !moi)) throw new MessageException(MessageDroit);
        // Clamped, so 150 is stored as 100 and -5 as 0.
        using var c = Cmd("UPDATE ETAPE SET POURCENT = @V WHERE IDETAPE = @E", ("@V", Math.Clamp(pourcent, 0, 100)), ("@E", id));
        // A step deleted after the check gives "absente" rather than an error.
        return c.ExecuteNonQuery() > 0 ? Ok() : new JsonObject { ["ok"] = true, ["absente"] = true };
    }

    private JsonObject Commente(long id, string texte)
    {
        if (Infos(id) is not (_, var moi)) return new() { ["ok"] = true, ["absente"] = true };
        if (!Droit("CM_PROJET") && !Droit("M_AVANCEAUTRE") && !moi) throw new MessageException(MessageDroit);
        // CRLF is first turned into LF and then every LF into CRLF, so existing CRLF pairs are not
        // doubled.
        texte = (texte ?? "").Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
        // The 2000-character cut applies after the line-ending conversion. Empty text is stored as
        // NULL.
        if (texte.Length > 2000) texte = texte[..2000];
        using var c = Cmd("UPDATE ETAPE SET COMMENTAIRE = @C WHERE IDETAPE = @E", ("@C", texte == "" ? DBNull.Value : (object)texte), ("@E", id));
        return c.ExecuteNonQuery() > 0 ? Ok() : new JsonObject { ["ok"] = true, ["absente"] = true };
    }

    /// <summary>Programmes, scripts et raccourcis refusés.</summary>
    private static bool TypeInterdit(string nom) => DocumentsDistants.TypeInterdit(nom);

    private static string MessageTypeInterdit => "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).";

    private static string NomPropre(string nom)
    {
        // Removes file-name-invalid characters, so "a/b:c.pdf" becomes "abc.pdf". An empty result
        // becomes "document".
        nom = string.Concat((nom ?? "").Split(Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray())).Trim();
        if (nom == "") nom = "document";
        // Keeps the last 250 characters, so the extension survives.
        return nom.Length <= 250 ? nom : nom[^250..];
    }

    /// <summary>Étape absente : réponse d'absence, pas une erreur.</summary>
    private bool EtapeExiste(long idEtape)
    {
        using var c = Cmd("SELECT COUNT(*) FROM ETAPE WHERE IDETAPE = @E", ("@E", idEtape));
        return Convert.ToInt32(c.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Lists the step's documents first, then the project-level ones, each by date added and then
    /// id. "sien" is true only for a non-zero author equal to the collaborator.
    /// </summary>
    private JsonObject Documents(long idProjet, long idEtape)
    {
        if (!EtapeExiste(idEtape)) return new() { ["ok"] = true, ["absente"] = true };
        var liste = new JsonArray();
        using (var c = Cmd("SELECT D.IDDOCUMENT, D.IDPROJET, D.IDETAPE, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, D.DATEAJOUT, D.DATEMODIF, A.NOMPRENOM, M.NOMPRENOM FROM DOCUMENT D LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR WHERE D.IDETAPE = @E OR (D.IDPROJET = @P AND D.IDETAPE IS NULL) ORDER BY CASE WHEN D.IDETAPE IS NULL THEN 1 ELSE 0 END, D.DATEAJOUT, D.IDDOCUMENT", ("@E", idEtape), ("@P", idProjet)))
        using (var r = c.ExecuteReader())
        {
            string F(int i) => r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i)).ToString("dd/MM/yyyy HH:mm", Inv);
            while (r.Read())
                liste.Add(new JsonObject { ["id"] = L(r, 0), ["nom"] = S(r, 3), ["taille"] = L(r, 4), ["sien"] = L(r, 5) != 0 && L(r, 5) == _collaborateur,
                    ["ajout"] = F(6), ["modif"] = F(7), ["ajoutPar"] = S(r, 8), ["modifPar"] = S(r, 9), ["deLEtape"] = L(r, 2) != 0 });
        }
        return new() { ["ok"] = true, ["liste"] = liste };
    }

    // --- Envoi : le document arrive en morceaux ; rien n'est écrit en base
    // avant la vérification de la taille et de l'empreinte. ---
    private const long TailleMaxiDocument = 50 * 1024 * 1024;
    /// <summary>
    /// Upload in progress. There is only one per link, and a new docenvoi replaces any unfinished
    /// one.
    /// </summary>
    private EnvoiDocument? _envoi;
    private long _docLuId;
    /// <summary>
    /// Content of the document being read in chunks, kept between doclit requests together with its
    /// id.
    /// </summary>
    private byte[]? _docLu;

    private JsonObject DocumentEnvoi(JsonObject d)
    {
        var envoi = new EnvoiDocument { IdProjet = Long(d, "idProjet"), IdEtape = Long(d, "idEtape"), IdDocument = Long(d, "idDocument"),
            Taille = Long(d, "taille"), Nom = NomPropre(Texte(d, "nom")), Empreinte = Texte(d, "empreinte").ToUpperInvariant() };
        // A new document needs A_DOC and an existing step. Its project is taken from the step, not
        // from the request.
        if (envoi.IdDocument == 0)
        {
            Exige("A_DOC");
            if (!EtapeExiste(envoi.IdEtape)) throw new MessageException("Cette étape a été supprimée sur un autre poste.");
            using var c = Cmd("SELECT IDPROJET FROM ETAPE WHERE IDETAPE = @E", ("@E", envoi.IdEtape));
            envoi.IdProjet = Convert.ToInt64(c.ExecuteScalar());
        }
        else
        {
            long auteur;
            using (var c = Cmd("SELECT AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", envoi.IdDocument)))
            {
                object? v = c.ExecuteScalar();
                if (v == null) throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                auteur = v == DBNull.Value ? 0 : Convert.ToInt64(v);
            }
            // Replacing one's own document needs M_DOC, anyone else's needs M_DOCAUTRE. A document
            // with no author counts as someone else's.
            Exige(auteur != 0 && auteur == _collaborateur ? "M_DOC" : "M_DOCAUTRE");
        }
        if (TypeInterdit(envoi.Nom)) throw new MessageException("« " + envoi.Nom + " » n'est pas joint.\n\n" + MessageTypeInterdit);
        if (envoi.Taille < 0 || envoi.Taille > TailleMaxiDocument) throw new MessageException("« " + envoi.Nom + " » est trop gros.");
        // The announced hash must be 64 hex digits, the length of a SHA-256 digest in hex.
        if (envoi.Empreinte.Length != 64 || !envoi.Empreinte.All(Uri.IsHexDigit)) throw new MessageException("Envoi non reconnu.");
        _envoi = envoi;
        return Ok();
    }

    private JsonObject DocumentMorceau(string base64)
    {
        if (_envoi == null) throw new MessageException("Envoi non commencé.");
        byte[] morceau;
        try { morceau = Convert.FromBase64String(base64); }
        catch (FormatException) { _envoi = null; throw new MessageException("Envoi abîmé : réessayez."); }
        // A chunk that would exceed the announced size drops the upload, so the device must start
        // again with docenvoi.
        if (_envoi.Recu.Length + morceau.Length > _envoi.Taille) { _envoi = null; throw new MessageException("Envoi abîmé : réessayez."); }
        _envoi.Recu.Write(morceau);
        return Ok();
    }

    private JsonObject DocumentFin()
    {
        var envoi = _envoi ?? throw new MessageException("Envoi non commencé.");
        // The upload state is cleared before the checks, so any failure below also requires a new
        // docenvoi.
        _envoi = null;
        byte[] recu = envoi.Recu.ToArray();
        string empreinte = Convert.ToHexString(SHA256.HashData(recu));
        // Both the byte count and the SHA-256 of the received bytes must match what was announced.
        if (recu.Length != envoi.Taille || empreinte != envoi.Empreinte) throw new MessageException("Le document reçu est abîmé : réessayez.");
        if (envoi.IdDocument == 0)
        {
            using var c = Cmd("INSERT INTO DOCUMENT (IDPROJET, IDETAPE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) VALUES (@R, @E, @N, @L, @S, @D, @P, @H) RETURNING IDDOCUMENT",
                ("@R", envoi.IdProjet), ("@E", envoi.IdEtape), ("@N", envoi.Nom), ("@L", (long)recu.Length), ("@S", empreinte), ("@D", recu), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now));
            // RETURNING gives the new document id back to the device.
            return new() { ["ok"] = true, ["id"] = Convert.ToInt64(c.ExecuteScalar()) };
        }
        using (var c = Cmd("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
                ("@N", envoi.Nom), ("@L", (long)recu.Length), ("@E", empreinte), ("@D", recu), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now), ("@I", envoi.IdDocument)))
            if (c.ExecuteNonQuery() == 0) throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
        return new() { ["ok"] = true, ["id"] = envoi.IdDocument };
    }

    // --- Lecture : le nom et l'empreinte d'abord, puis le contenu par morceaux ---
    private JsonObject DocumentInfo(long id)
    {
        string nom;
        using (var c = Cmd("SELECT NOMFICHIER, CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
        using (var r = c.ExecuteReader())
        {
            if (!r.Read()) return new() { ["ok"] = true, ["absent"] = true };
            nom = NomPropre(S(r, 0));
            // The whole content is loaded into memory once. The name, size and hash let the device
            // check the reassembled chunks.
            _docLu = r.IsDBNull(1) ? Array.Empty<byte>() : (byte[])r.GetValue(1);
            _docLuId = id;
        }
        // A forbidden type releases the buffer before refusing.
        if (TypeInterdit(nom)) { _docLu = null; throw new MessageException(MessageTypeInterdit); }
        return new() { ["ok"] = true, ["nom"] = nom, ["taille"] = _docLu.Length, ["empreinte"] = Convert.ToHexString(SHA256.HashData(_docLu)) };
    }

    private JsonObject DocumentLit(long id, long debut, long longueur)
    {
        // Reads only the document most recently opened by docinfo.
        if (_docLu == null || _docLuId != id) throw new MessageException("Lecture non commencée.");
        if (debut < 0 || debut > _docLu.Length) throw new MessageException("Lecture non reconnue.");
        // Chunks are clamped to 1 byte to 1 MiB and to what remains. Example: on a 2.5 MiB
        // document, debut = 2 MiB with longueur = 1 MiB returns 0.5 MiB. debut equal to the size
        // returns an empty chunk.
        int morceau = (int)Math.Min(Math.Clamp(longueur, 1, 1024 * 1024), _docLu.Length - debut);
        var contenu = Convert.ToBase64String(_docLu, (int)debut, morceau);
        // The buffer is released once the last byte has been sent. Reading again needs another
        // docinfo.
        if (debut + morceau >= _docLu.Length) { _docLu = null; _docLuId = 0; }
        return new() { ["ok"] = true, ["contenu"] = contenu };
    }

    private JsonObject DocumentSupprime(long id)
    {
        // Needs S_DOC, and on the phone only for documents the collaborator added. A document
        // already gone counts as a success.
        Exige("S_DOC");
        using (var c = Cmd("SELECT AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
        {
            object? v = c.ExecuteScalar();
            if (v == null) return Ok();
            long auteur = v == DBNull.Value ? 0 : Convert.ToInt64(v);
            if (auteur == 0 || auteur != _collaborateur) throw new MessageException("Sur le téléphone, vous ne pouvez supprimer que les documents que vous avez ajoutés.\n\nLes autres se suppriment sur le PC.");
        }
        using (var c = Cmd("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id))) c.ExecuteNonQuery();
        return Ok();
    }

    /// <summary>
    /// Throws the standard rights message when the right is missing.
    /// </summary>
    private void Exige(string droit) { if (!Droit(droit)) throw new MessageException(MessageDroit); }

    private sealed class EnvoiDocument
    {
        public long IdProjet, IdEtape, IdDocument, Taille;
        public string Nom = "", Empreinte = "";
        /// <summary>
        /// Accumulates the decoded chunks until DocumentFin checks them.
        /// </summary>
        public System.IO.MemoryStream Recu = new();
    }

    /// <summary>
    /// Its message is sent to the device unchanged as the "message" of an ok=false reply.
    /// </summary>
    private sealed class MessageException : Exception { public MessageException(string message) : base(message) { } }

    /// <summary>
    /// One step or group as sent to the device. Fin, Niveau, Qui, QuiNoms, Sienne and Conflit are
    /// filled in by Contexte after loading.
    /// </summary>
    private sealed class Ligne
    {
        public long Id, IdProjet, IdGroupe;
        public string Nom = "", Projet = "", Qui = "", QuiNoms = "", Conflit = "", Couleur = "";
        public TypeEtape Type;
        public DateTime Debut, Fin;
        public int DureeMinutes, Unite, Pourcent, Niveau, Ordre;
        public bool Verrouillee, Sienne;
        /// <summary>
        /// Groups are never counted as finished. A plain step counts from 100% up.
        /// </summary>
        public bool Terminee => Type != TypeEtape.Groupe && Pourcent >= 100;
    }
}
