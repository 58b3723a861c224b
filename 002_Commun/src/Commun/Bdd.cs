using System.Data;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>Accès à la BDD Firebird. Transaction ouverte/fermée par l'appelant, OU lectures rapides.</summary>
public static class Bdd
{
    /// <summary>
    /// Thread-static, so a transaction begun on one thread is invisible to commands issued from
    /// another thread. Those commands run outside it.
    /// </summary>
    [ThreadStatic] static FbConnection? _cnxTransaction;
    [ThreadStatic] static FbTransaction? _transaction;

    /// <summary>Vrai si la base est un fichier local (et non un serveur distant).</summary>
    public static bool BaseLocale = true;

    /// <summary>Dossier du Firebird livré avec le programme (mode base locale).</summary>
    public static string DossierFirebirdEmbarque =>
        Path.Combine(AppContext.BaseDirectory, "Firebird");

    /// <summary>Vrai si le Firebird embarqué est présent : on démarre sa propre instance sur le fichier.</summary>
    public static bool Embarque =>
        BaseLocale && File.Exists(Path.Combine(DossierFirebirdEmbarque, "fbclient.dll"));

    // Lectures hors transaction : 1 seule connexion, partagée et synchronisée.
    // On évite ainsi une ouverture de connexion pour chaque lecture.
    static FbConnection? _cnxLecture;
    static FbTransaction? _trLecture;
    static string? _chaineLecture;
    static readonly object _verrouLecture = new();

    /// <summary>Teste si la base répond.</summary>
    public static bool BaseExiste()
    {
        // Only FbException means "absent"; other exceptions propagate.
        try { using var cnx = new FbConnection(ChaineConnexion()); cnx.Open(); return true; }
        catch (FbException) { return false; }
    }

    public static string ChaineConnexion()
    {
        // Base locale : fichier embarqué, on démarre notre propre moteur.
        if (Embarque)
            return new FbConnectionStringBuilder
            {
                Database = Parametres.FichierBase, UserID = "SYSDBA", Password = "embarque", Charset = "UTF8", Dialect = 3,
                ServerType = FbServerType.Embedded, ClientLibrary = Path.Combine(DossierFirebirdEmbarque, "fbclient.dll"),
            }.ToString();

        var b = new FbConnectionStringBuilder
        {
            DataSource = Parametres.Serveur, Port = Parametres.Port, Database = Parametres.FichierBase,
            UserID = Parametres.Utilisateur, Password = Parametres.MotDePasse,
            Charset = "UTF8", Dialect = 3, ServerType = FbServerType.Default, PacketSize = 32767
        };
        // Accès distant : serveur et port cibles fournis par AccesDistant
        (b.DataSource, b.Port) = AccesDistant.Cible(b.DataSource, b.Port);
        // ApplicationName is only set when a name is provided.
        if (AccesDistant.NomProgramme != null) b.ApplicationName = AccesDistant.NomProgramme;
        return b.ToString();
    }

    public static void TransactionDebut()
    {
        using var t = DiagSql.Mesure("-- TransactionDebut", DiagSql.Debut());
        // A transaction still open on this thread is rolled back first, so transactions never
        // nest. Calling this twice discards the first transaction's uncommitted work.
        TransactionAnnule();
        _cnxTransaction = new FbConnection(ChaineConnexion());
        _cnxTransaction.Open();
        _transaction = _cnxTransaction.BeginTransaction();
    }

    public static void TransactionFin()
    {
        // Without a transaction this does nothing. If Commit throws, Libere is skipped, and the
        // transaction stays set until the next TransactionAnnule or TransactionDebut.
        if (_transaction == null) return;
        using var t = DiagSql.Mesure("-- TransactionFin (commit)", DiagSql.Debut());
        _transaction.Commit();
        Libere();
    }

    /// <summary>Annule la transaction courante. N'échoue jamais, ne lance pas si aucune transaction n'existe.</summary>
    public static void TransactionAnnule()
    {
        if (_transaction == null) return;
        try { _transaction.Rollback(); } catch { /* Le serveur peut déjà l'avoir fermée */ }
        Libere();
    }

    static void Libere()
    {
        // The transaction is disposed before its connection. The fields are set to null so later
        // commands no longer join the transaction.
        _transaction?.Dispose();
        _cnxTransaction?.Dispose();
        _transaction = null;
        _cnxTransaction = null;
    }

    /// <summary>
    /// The caller must dispose aFermer when it is not null. It is null inside a transaction because
    /// that connection belongs to the transaction.
    /// </summary>
    static FbCommand Commande(string sql, (string, object?)[] parametres, out FbConnection? aFermer)
    {
        // Dans un SELECT, chaque texte paramétré (jusqu'à 8000 caractères) est converti à sa longueur réelle.
        // On le fait ici, dans la couche d'accès à la BDD : toutes les requêtes sont concernées.
        sql = TextesSansLimite(sql, parametres);
        FbCommand commande;
        if (_transaction != null)
        {
            aFermer = null;
            commande = new FbCommand(sql, _cnxTransaction, _transaction);
        }
        else
        {
            // La connexion est souvent la première requête de l'exécutable : on mesure l'ouverture à part
            long mesureOuverture = DiagSql.Debut();
            aFermer = new FbConnection(ChaineConnexion());
            aFermer.Open();
            DiagSql.DureeOuverture = DiagSql.Duree(mesureOuverture);
            commande = new FbCommand(sql, aFermer);
        }
        // A null value is sent as DBNull.
        foreach (var (nom, valeur) in parametres)
            commande.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return commande;
    }

    /// <summary>Remplace, dans un SELECT, chaque paramètre texte d'au plus 8000 caractères par un CAST vers sa longueur réelle (VARCHAR UTF8).</summary>
    internal static string TextesSansLimite(string sql, (string, object?)[] parametres)
    {
        // No parameters means nothing to rewrite.
        if (parametres == null || parametres.Length == 0)
            return sql;
        // Uniquement les SELECT : les INSERT gardent leur texte paramétré.
        if (!sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            return sql;
        foreach (var (nom, valeur) in parametres)
        {
            // Strings longer than 8000 characters, non-string values and unnamed parameters keep
            // the plain parameter.
            if (valeur is string s && !string.IsNullOrEmpty(nom) && s.Length <= 8000)
            {
                // Longueur du CAST : celle du texte, au moins 1
                int longueur = Math.Max(1, s.Length);
                // The lookbehind skips names glued to a word character, @ or $, and occurrences
                // already inside "CAST(", so a second pass does not wrap them twice. The lookahead
                // keeps "@N" from matching inside "@NOM".
                sql = Regex.Replace(
                    sql,
                    @"(?<![\w@$])(?<!CAST\()" + Regex.Escape(nom) + @"(?![\w$])",
                    "CAST(" + nom + " AS VARCHAR(" + longueur + ") CHARACTER SET UTF8)",
                    RegexOptions.IgnoreCase);
            }
        }
        return sql;
    }

    /// <summary>Vrai pour un SELECT simple, hors transaction : réutilisable sur la connexion de lecture partagée.</summary>
    static bool EstLecture(string sql)
    {
        // Inside a transaction every SELECT uses the transaction connection, so it sees that
        // transaction's own uncommitted writes.
        if (_transaction != null) return false;
        string debut = sql.TrimStart();
        // MON$ queries are kept off the shared connection because its long-lived transaction would
        // keep returning its first monitoring snapshot. WITH LOCK needs a writable transaction,
        // and the shared one is read-only.
        return debut.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            && debut.IndexOf("MON$", StringComparison.OrdinalIgnoreCase) < 0
            && debut.IndexOf("WITH LOCK", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>Exécute une lecture hors transaction, sur la connexion partagée.</summary>
    static T Lecture<T>(string sql, (string, object?)[] parametres, Func<FbCommand, T> lire)
    {
        // All threads share one connection, so reads run one at a time.
        lock (_verrouLecture)
        {
            // A failure on the first attempt, of any kind including an SQL error, closes the
            // shared connection and runs the query a second time. Only the second failure reaches
            // the caller.
            for (int essai = 0; ; essai++)
            {
                try
                {
                    OuvreLecture();
                    // TextesSansLimite is applied here too because this path does not go through
                    // Commande.
                    using var commande = new FbCommand(TextesSansLimite(sql, parametres), _cnxLecture, _trLecture);
                    foreach (var (nom, valeur) in parametres)
                        commande.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
                    return lire(commande);
                }
                catch (Exception) when (essai == 0)
                {
                    FermeLectureSansVerrou(); // connexion morte (base restaurée, redémarrage…) : nouvelle tentative
                }
            }
        }
    }

    static void OuvreLecture()
    {
        // The string is rebuilt on every call, so a change in Parametres or AccesDistant reopens
        // the shared connection on the new target.
        string chaine = ChaineConnexion();
        // Connexion déjà ouverte sur la même base : on la réutilise
        if (_cnxLecture != null && _chaineLecture == chaine && _cnxLecture.State == ConnectionState.Open)
            return;
        FermeLectureSansVerrou();
        _cnxLecture = new FbConnection(chaine);
        _cnxLecture.Open();
        // Lecture seule, sur la version actuellement validée, sans attente : les lectures ne se bloquent
        // pas avec les écritures ni entre elles
        _trLecture = _cnxLecture.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted
                                | FbTransactionBehavior.RecVersion | FbTransactionBehavior.NoWait
        });
        _chaineLecture = chaine;
    }

    /// <summary>Ferme la connexion de lecture partagée.</summary>
    public static void FermeLecture()
    {
        // Takes the lock; FermeLectureSansVerrou is for callers that already hold it.
        lock (_verrouLecture) FermeLectureSansVerrou();
    }

    static void FermeLectureSansVerrou()
    {
        // Commit de la transaction de lecture puis libération ; les erreurs sont ignorées
        try { _trLecture?.Commit(); } catch (Exception) { /* La connexion a pu mourir : la transaction est déjà caduque */ }
        try { _trLecture?.Dispose(); } catch (Exception) { }
        try { _cnxLecture?.Dispose(); } catch (Exception) { }
        _trLecture = null;
        _cnxLecture = null;
        _chaineLecture = null;
    }

    /// <summary>
    /// Filled once per table and never cleared in this class. A column widened later keeps its
    /// cached length.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, int>> _tailles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Expression de tri alphabétique : la colonne avec COLLATE UNICODE_CI_AI si la base connaît cette
    /// collation, sinon UPPER(colonne). Le test est refait à chaque changement de dossier.</summary>
    public static string Alpha(string colonne)
    {
        string pour = Globales.RepDossier ?? "";
        if (_alphaPour != pour)
        {
            // Test de la collation, une fois par dossier
            try { Requete("SELECT FIRST 1 NOMPRENOM FROM PERSONNE ORDER BY NOMPRENOM COLLATE UNICODE_CI_AI"); _alphaUnicode = true; _alphaPour = pour; }
            catch (FbException) { _alphaUnicode = false; _alphaPour = pour; }      // collation absente : repli
            catch (Exception) { return "UPPER(" + colonne + ")"; }                 // base non encore prête : on ne met pas en cache
        }
        return _alphaUnicode ? colonne + " COLLATE UNICODE_CI_AI" : "UPPER(" + colonne + ")";
    }
    static string _alphaPour = "";
    static bool _alphaUnicode;

    public static DataTable Requete(string sql, params (string nom, object? valeur)[] parametres)
    {
        using var mesure = DiagSql.Mesure(sql, DiagSql.Debut());
        if (EstLecture(sql))
            return Lecture(sql, parametres, c => { using var da = new FbDataAdapter(c); var t = new DataTable(); da.Fill(t); return SansInt128(t); });
        using var commande = Commande(sql, parametres, out var aFermer);
        try { using var da = new FbDataAdapter(commande); var t = new DataTable(); da.Fill(t); return SansInt128(t); }
        finally { aFermer?.Dispose(); }
    }

    /// <summary>
    /// Firebird peut produire des entiers en Int128 (par exemple le Sum/Count sur un champ de type entier) :
    /// le provider les renvoie alors en BigInteger, non convertible en int/long/double par DataRow.Field&lt;T&gt;.
    /// On ramène ces valeurs à un type plus courant.
    /// </summary>
    static object? SansInt128(object? v) =>
        v is BigInteger b && b >= long.MinValue && b <= long.MaxValue ? (long)b
      : v is BigInteger g ? (decimal)g
      : v;

    /// <summary>Convertit une colonne Int128 (renvoyée par Firebird pour les agrégats d'entiers) en long/decimal.</summary>
    static DataTable SansInt128(DataTable dt)
    {
        for (int i = 0; i < dt.Columns.Count; i++)
        {
            var ancienne = dt.Columns[i];
            if (ancienne.DataType != typeof(BigInteger)) continue;
            // One type per column. If a single value lies outside the long range, the whole column
            // becomes decimal, e.g. values 5 and 2^70 both become decimal.
            bool grand = dt.Rows.Cast<DataRow>().Any(r =>
            {
                if (r[ancienne] is not BigInteger b) return false;
                return b < long.MinValue || b > long.MaxValue;
            });
            // A temporary suffixed name avoids clashing with the old column until it is removed
            // and the name is reused at the same ordinal. This keeps index i valid.
            var nouvelle = new DataColumn(ancienne.ColumnName + "__128", grand ? typeof(decimal) : typeof(long));
            dt.Columns.Add(nouvelle);
            foreach (DataRow r in dt.Rows)
                r[nouvelle] = r[ancienne] is BigInteger b ? (object)(grand ? (decimal)b : (long)b) : DBNull.Value;
            string nom = ancienne.ColumnName;
            dt.Columns.Remove(ancienne);
            nouvelle.ColumnName = nom;
            nouvelle.SetOrdinal(i);
        }
        // Rows rewritten above would otherwise appear as Modified to the caller.
        dt.AcceptChanges();
        return dt;
    }

    public static int Execute(string sql, params (string nom, object? valeur)[] parametres)
    {
        using var mesure = DiagSql.Mesure(sql, DiagSql.Debut());
        using var commande = Commande(sql, parametres, out var aFermer);
        // Always goes through Commande, never through the shared read connection, even for a
        // SELECT.
        try { return commande.ExecuteNonQuery(); }
        finally { aFermer?.Dispose(); }
    }

    public static object? Valeur(string sql, params (string nom, object? valeur)[] parametres)
    {
        using var mesure = DiagSql.Mesure(sql, DiagSql.Debut());
        if (EstLecture(sql))
            return Lecture(sql, parametres, c => SansInt128(c.ExecuteScalar()));
        using var commande = Commande(sql, parametres, out var aFermer);
        try { return SansInt128(commande.ExecuteScalar()); }
        finally { aFermer?.Dispose(); }
    }

    /// <summary>Première ligne de la table dont la rubrique vaut la valeur donnée, ou null</summary>
    public static DataRow? LitRecherchePremier(string table, string rubrique, object valeur)
    {
        // table and rubrique are written into the SQL text; only valeur is a parameter.
        var dt = Requete($"SELECT FIRST 1 * FROM {table} WHERE {rubrique} = @V", ("@V", valeur));
        return dt.Rows.Count > 0 ? dt.Rows[0] : null;
    }

    /// <summary>Ajoute une ligne : les colonnes à renseigner. Les autres prendront leur valeur par défaut.</summary>
    public static void Ajoute(string table, Dictionary<string, object?> rubriques)
    {
        // Tronque returns a new dictionary, so the caller's dictionary is left as it is.
        rubriques = Tronque(table, rubriques);
        var colonnes = string.Join(", ", rubriques.Keys);
        var valeurs = string.Join(", ", rubriques.Keys.Select(c => "@" + c));
        Execute($"INSERT INTO {table} ({colonnes}) VALUES ({valeurs})",
            rubriques.Select(kv => ("@" + kv.Key, kv.Value)).ToArray());
    }

    /// <summary>Ajoute une ligne et renvoie la valeur de l'identifiant lue DANS le même ordre (RETURNING)</summary>
    public static long AjouteId(string table, Dictionary<string, object?> rubriques, string colonneId)
    {
        rubriques = Tronque(table, rubriques);
        var colonnes = string.Join(", ", rubriques.Keys);
        var valeurs = string.Join(", ", rubriques.Keys.Select(c => "@" + c));
        return Convert.ToInt64(Valeur(
            $"INSERT INTO {table} ({colonnes}) VALUES ({valeurs}) RETURNING {colonneId}",
            rubriques.Select(kv => ("@" + kv.Key, kv.Value)).ToArray()));
    }

    /// <summary>
    /// Ajoute une ligne avec un identifiant fixé ici : le plus grand identifiant existant de la table + 1,
    /// ou premier si la table est vide. Renvoie cet identifiant.
    /// </summary>
    public static long AjouteIdFixe(string table, Dictionary<string, object?> rubriques, string colonneId, long premier)
    {
        // Outside a transaction this goes through the shared read connection and sees only
        // committed rows.
        var max = Valeur($"SELECT MAX({colonneId}) FROM {table}");
        long id = max == null || max is DBNull ? premier : Convert.ToInt64(max) + 1;
        // The caller's dictionary receives the identifier. Example: with MAX 41 the new row gets
        // 42, and with an empty table it gets premier.
        rubriques[colonneId] = id;
        Ajoute(table, rubriques);
        return id;
    }

    /// <summary>Modifie une ligne (où la clé = valeurCle)</summary>
    public static int Modifie(string table, Dictionary<string, object?> rubriques, string cle, object valeurCle)
    {
        rubriques = Tronque(table, rubriques);
        var sets = string.Join(", ", rubriques.Keys.Select(k => k + " = @" + k));
        var parametres = rubriques.Select(kv => ("@" + kv.Key, kv.Value)).ToList();
        // The key has its own parameter name, so cle can also appear among the columns being set.
        parametres.Add(("@CLE__", valeurCle));
        return Execute($"UPDATE {table} SET {sets} WHERE {cle} = @CLE__", parametres.ToArray());
    }

    /// <summary>Longueur maximale de chaque colonne texte d'une table, lue dans le dictionnaire de la base.</summary>
    static Dictionary<string, int> Tailles(string table)
    {
        if (_tailles.TryGetValue(table, out var t)) return t;
        t = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in Requete(
            "SELECT TRIM(RF.RDB$FIELD_NAME) AS COLONNE, F.RDB$CHARACTER_LENGTH AS TAILLE "
            + "FROM RDB$RELATION_FIELDS RF JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE "
            + "WHERE TRIM(RF.RDB$RELATION_NAME) = @T AND F.RDB$FIELD_TYPE = 37",
            ("@T", table.ToUpperInvariant())).Rows)
            if (r["TAILLE"] is not DBNull) t[Convert.ToString(r["COLONNE"])!] = Convert.ToInt32(r["TAILLE"]);
        _tailles[table] = t;
        return t;
    }

    /// <summary>Longueur maximale d'une colonne texte, ou 0 si elle est inconnue.</summary>
    public static int TailleColonne(string table, string colonne) =>
        Tailles(table).TryGetValue(colonne, out int n) ? n : 0;

    /// <summary>Valeur raccourcie à la longueur de la colonne (inchangée si cette longueur est inconnue).</summary>
    public static string? CoupePourColonne(string table, string colonne, string? valeur)
    {
        int t = TailleColonne(table, colonne);
        // Example: with a column length of 10, "ABCDEFGHIJKL" becomes "ABCDEFGHIJ".
        return valeur == null || t <= 0 || valeur.Length <= t ? valeur : valeur[..t];
    }

    /// <summary>Tronque les valeurs texte à la longueur de leur colonne.</summary>
    static Dictionary<string, object?> Tronque(string table, Dictionary<string, object?> rubriques)
    {
        var colonnes = Tailles(table);
        var dst = new Dictionary<string, object?>(rubriques.Count);
        foreach (var kv in rubriques)
        {
            object? valeur = kv.Value;
            if (valeur is string s && colonnes.TryGetValue(kv.Key, out int max) && s.Length > max)
                valeur = s[..max];
            dst[kv.Key] = valeur;
        }
        return dst;
    }

    public static void MetAJourBase()
    {
        // No shared read transaction stays open while the file is created or its schema changed.
        FermeLecture();
        if (BaseLocale)
        {
            if (!File.Exists(Parametres.FichierBase))
            {
                var repertoire = Path.GetDirectoryName(Parametres.FichierBase);
                if (!string.IsNullOrEmpty(repertoire)) Directory.CreateDirectory(repertoire);
                // Page size 4096, forced writes on, and an existing file is never overwritten.
                FbConnection.CreateDatabase(ChaineConnexion(), 4096, true, false);
            }
        }
        else if (!BaseExiste()) FbConnection.CreateDatabase(ChaineConnexion(), 4096, true, false);

        CrypteBase();

        // Connexion directe, hors connexion de lecture partagée
        using var cnx = new FbConnection(ChaineConnexion());
        cnx.Open();
        // Cleared on each run, so this list only holds failures from the latest update.
        IndexNonCrees.Clear();
        // Runs before any schema change, so a program older than the base stops before touching
        // the base.
        ControleVersionPoste(cnx);

        // On questionne le dictionnaire de la base
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new FbCommand("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS", cnx))
        using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));

        // Les colonnes existantes par table (longueur pour les textes, 0 sinon), puis les index déjà en base
        var tailleColonnes = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new FbCommand(
            "SELECT TRIM(RF.RDB$RELATION_NAME), TRIM(RF.RDB$FIELD_NAME), "
            + "CASE WHEN F.RDB$FIELD_TYPE = 37 THEN F.RDB$CHARACTER_LENGTH ELSE 0 END "
            + "FROM RDB$RELATION_FIELDS RF JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                string nomTable = r.GetString(0);
                if (!tailleColonnes.TryGetValue(nomTable, out var t))
                    tailleColonnes[nomTable] = t = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Non-VARCHAR columns get 0, which AjouteColonnesManquantes never widens.
                t[r.GetString(1)] = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
            }
        var index = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new FbCommand("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES", cnx))
        using (var r = cmd.ExecuteReader()) while (r.Read()) index.Add(r.GetString(0));

        // instructions[0] must be the CREATE TABLE. An existing table only gets missing columns
        // and indexes; a new table runs every instruction in order.
        foreach (var (nom, instructions) in ScriptBase.Tables)
        {
            if (tables.Contains(nom))
            {
                AjouteColonnesManquantes(cnx, nom, instructions[0],
                    tailleColonnes.TryGetValue(nom, out var t) ? t : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
                AjouteIndexManquants(cnx, instructions, index);
            }
            else
            {
                foreach (var sql in instructions)
                {
                    using var c = new FbCommand(sql, cnx);
                    c.ExecuteNonQuery();
                }
                // Nouvelle table : données initiales
                if (ScriptBase.DonneesInitiales.TryGetValue(nom, out var donnees))
                    foreach (var sql in donnees)
                    {
                        using var c = new FbCommand(sql, cnx);
                        c.ExecuteNonQuery();
                    }
            }
        }
        // Runs after all tables and columns are in place.
        NettoieAnciensIntervenants(cnx);
        SuiviModifications(cnx);
    }

    /// <summary>
    /// Si l'ancienne colonne HORAIRE.IDINTERVENANT existe encore, supprime les horaires qui y sont rattachés.
    /// </summary>
    static void NettoieAnciensIntervenants(FbConnection cnx)
    {
        try
        {
            using (var cmd = new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME = 'HORAIRE' AND RDB$FIELD_NAME = 'IDINTERVENANT'", cnx))
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return;
            using var suppression = new FbCommand("DELETE FROM HORAIRE WHERE IDINTERVENANT IS NOT NULL", cnx);
            suppression.ExecuteNonQuery();
        }
        catch (Exception) { /* Nettoyage facultatif : il n'empêche pas l'ouverture de la base */ }
    }

    // Tables dont chaque modification incrémente le compteur SEQ_MODIF
    static readonly string[] TablesSuivies = { "PROJET", "ETAPE", "ENCHAINEMENT", "PERSONNE",
        "GROUPEPERS", "ETAPE_PERSONNE", "HORAIRE", "FERMETURE" };
    public static readonly List<string> IndexNonCrees = new();

    /// <summary>
    /// Une séquence (SEQ_MODIF) et un déclencheur par table suivie, qui incrémente la séquence à chaque
    /// modification : il suffit de lire ce compteur pour savoir si les données ont changé.
    /// </summary>
    static void SuiviModifications(FbConnection cnx)
    {
        try
        {
            using (var cmd = new FbCommand("SELECT COUNT(*) FROM RDB$GENERATORS WHERE RDB$GENERATOR_NAME = 'SEQ_MODIF'", cnx))
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                { using var c = new FbCommand("CREATE SEQUENCE SEQ_MODIF", cnx); c.ExecuteNonQuery(); }
            var existants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new FbCommand("SELECT TRIM(RDB$TRIGGER_NAME) FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME STARTING WITH 'TRG_MODIF_'", cnx))
            using (var r = cmd.ExecuteReader()) while (r.Read()) existants.Add(r.GetString(0));
            foreach (var table in TablesSuivies)
                if (!existants.Contains("TRG_MODIF_" + table))
                {
                    // Created only when missing, so an existing trigger is never redefined. The
                    // increment bypasses transactions, so a change that is rolled back still moves
                    // the counter.
                    using var c = new FbCommand($"CREATE TRIGGER TRG_MODIF_{table} FOR {table} ACTIVE AFTER INSERT OR UPDATE OR DELETE POSITION 99 AS "
                        + "DECLARE N BIGINT; BEGIN N = GEN_ID(SEQ_MODIF, 1); END", cnx);
                    c.ExecuteNonQuery();
                }
        }
        catch (Exception) { /* Un déclencheur ne doit jamais empêcher l'ouverture de la base */ }
    }

    /// <summary>Valeur du compteur de modifications, -1 s'il est illisible.</summary>
    public static long CompteurModifications()
    {
        // An increment of 0 reads the sequence without changing it. -1 is returned when the
        // sequence is absent or the read fails.
        try { return Convert.ToInt64(Valeur("SELECT GEN_ID(SEQ_MODIF, 0) FROM RDB$DATABASE")); }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Compare la version du programme à celle enregistrée dans la base (SEQ_VERSIONPROG) : un poste plus
    /// ancien que la base est arrêté par une VersionPosteException, un poste plus récent porte la base à sa version.
    /// </summary>
    static void ControleVersionPoste(FbConnection cnx)
    {
        // Le chiffre du programme : major.minor.build.revision
        var v = typeof(Bdd).Assembly.GetName().Version ?? new Version();
        // Build 0 or less skips the check.
        if (v.Build <= 0) return;                       // exécution sans déploiement : aucun contrôle
        long posteVersion = v.Major * 1_000_000_000L + v.Minor * 1_000_000L + v.Build * 1_000L
                            + Math.Max(v.Revision, 0);  // 3 chiffres : build jusqu'à 999
        try
        {
            using (var cmd = new FbCommand("SELECT COUNT(*) FROM RDB$GENERATORS WHERE RDB$GENERATOR_NAME = 'SEQ_VERSIONPROG'", cnx))
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                { using var c = new FbCommand("CREATE SEQUENCE SEQ_VERSIONPROG", cnx); c.ExecuteNonQuery(); }
        }
        catch (FbException) { /* droit de création refusé : toléré */ }

        long baseVersion;
        using (var cmd = new FbCommand("SELECT GEN_ID(SEQ_VERSIONPROG, 0) FROM RDB$DATABASE", cnx))
            baseVersion = Convert.ToInt64(cmd.ExecuteScalar());

        if (baseVersion > posteVersion)
            throw new VersionPosteException(VersionTexte(baseVersion), VersionTexte(posteVersion));
        if (baseVersion < posteVersion)             // base plus ancienne : on la porte à la version du poste
        {
            // GEN_ID with a delta sets the sequence to posteVersion in one statement. Example:
            // base 2_005_013_000, program 2_005_014_000, delta 1_000. Sequence changes ignore
            // transaction rollback.
            using var cmd = new FbCommand($"SELECT GEN_ID(SEQ_VERSIONPROG, {posteVersion} - GEN_ID(SEQ_VERSIONPROG, 0)) FROM RDB$DATABASE", cnx);
            cmd.ExecuteScalar();
        }
    }

    /// <summary>
    /// The revision is dropped. Example: 2_005_013_007 is shown as "2.5.13".
    /// </summary>
    static string VersionTexte(long n) =>
        $"{n / 1_000_000_000}.{(n / 1_000_000) % 1000}.{(n / 1000) % 1000}";

    /// <summary>Ajoute à la table les colonnes prévues par le script et absentes de la base, et agrandit les colonnes VARCHAR dont le script prévoit une longueur plus grande. Ni suppression ni réduction.</summary>
    static void AjouteColonnesManquantes(FbConnection cnx, string table, string createTable, Dictionary<string, int> existantes)
    {
        // Une ligne du CREATE TABLE par colonne
        foreach (var ligne in createTable.Split('\n'))
        {
            // Each column must sit on its own line; its name is the text before the first space.
            // Prefix tests are case-sensitive.
            string col = ligne.Trim().TrimEnd(',');
            if (col == "" || col.StartsWith("CREATE ") || col.StartsWith("CONSTRAINT ") || col.StartsWith(")")) continue;
            int sep = col.IndexOf(' ');
            if (sep <= 0) continue;
            string colonne = col[..sep];
            if (existantes.TryGetValue(colonne, out int taille))
            {
                // Colonne déjà en base : on l'agrandit si le script prévoit une longueur plus grande (jamais de réduction)
                var m = Regex.Match(col, @"^\S+\s+VARCHAR\((\d+)\)");
                // Only VARCHAR columns already in the base (taille > 0) are widened.
                if (m.Success && taille > 0 && int.Parse(m.Groups[1].Value) > taille)
                {
                    using var c = new FbCommand($"ALTER TABLE {table} ALTER COLUMN {colonne} TYPE VARCHAR({m.Groups[1].Value})", cnx);
                    c.ExecuteNonQuery();
                }
                continue;
            }
            // Colonne prévue par le script mais absente de la base : on l'ajoute (sans NOT NULL ni PRIMARY KEY)
            string ajout = col.Replace(" NOT NULL", "").Replace(" PRIMARY KEY", "");
            using var cmd = new FbCommand("ALTER TABLE " + table + " ADD " + ajout, cnx);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Ajoute à la base les index prévus par le script et qui n'y figurent pas encore.</summary>
    static void AjouteIndexManquants(FbConnection cnx, string[] instructions, HashSet<string> index)
    {
        foreach (var sql in instructions)
        {
            // Only upper-case CREATE [UNIQUE] [DESCENDING] INDEX followed by whitespace is
            // recognised; other index statements are skipped.
            var m = Regex.Match(sql, @"^CREATE\s+(UNIQUE\s+)?(DESCENDING\s+)?INDEX\s+(\S+)\s");
            if (!m.Success) continue;
            string nom = m.Groups[3].Value;
            if (index.Contains(nom)) continue;
            // Un index manquant n'empêche pas l'ouverture de la base : l'échec est noté dans IndexNonCrees
            try
            {
                using var c = new FbCommand(sql, cnx);
                c.ExecuteNonQuery();
                // Recording the name stops a second instruction with the same name from running.
                index.Add(nom);
            }
            catch (FbException e) { IndexNonCrees.Add(nom + " : " + e.Message); }
        }
    }

    /// <summary>Crypte le fichier de la base, une fois : aucune action s'il l'est déjà.</summary>
    public static void CrypteBase()
    {
        FermeLecture();
        using var cnx = new FbConnection(ChaineConnexion());
        cnx.Open();
        // Already encrypted: nothing to do. Otherwise the state is polled every 200 ms for up to
        // 10 minutes.
        if (EtatCryptage(cnx) == 1) return;
        using (var cmd = new FbCommand("ALTER DATABASE ENCRYPT WITH TelralorCrypt", cnx))
            cmd.ExecuteNonQuery();
        var limite = DateTime.Now.AddMinutes(10);
        while (EtatCryptage(cnx) != 1)
        {
            if (DateTime.Now > limite)
                throw new InvalidOperationException("Le cryptage de la base n'a pas pu se terminer.");
            System.Threading.Thread.Sleep(200);
        }
    }

    /// <summary>Lit MON$CRYPT_STATE : 1 signifie crypté.</summary>
    static int EtatCryptage(FbConnection cnx)
    {
        // Lecture dans une transaction explicite, validée aussitôt
        using var tr = cnx.BeginTransaction();
        using var cmd = new FbCommand("SELECT MON$CRYPT_STATE FROM MON$DATABASE", cnx, tr);
        var etat = Convert.ToInt32(cmd.ExecuteScalar());
        tr.Commit();
        return etat;
    }
}
