using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Commun;

namespace PasserellePwa;

/// <summary>
/// Accès au serveur local SelviVia Projet (via Firebird)
/// ou à son service de licence (3115).
/// </summary>
public static class ServeurLocal
{
    private static string RepDonneesCommun => ZalriTix.Commun.Dossiers.RepDonneesCommun;
    /// <summary>
    /// Builds the path of one named folder under DOSSIERS, used for both ini files and the default
    /// database path.
    /// </summary>
    private static string Rep(string nom) => Path.Combine(RepDonneesCommun, "DOSSIERS", nom);

    private static string IniLit(string section, string cle, string defaut, string fichier)
        => Outils.IniLit(section, cle, defaut, fichier);

    /// <summary>Dossiers du serveur local (mode CS et SERVEUR_SUR_CE_PC).</summary>
    private static IEnumerable<(string Nom, string Base)> BasesDuServeur()
    {
        string parent = Path.Combine(RepDonneesCommun, "DOSSIERS");
        // With no DOSSIERS directory nothing is yielded, so Dossiers() returns an empty list and
        // the database loops do nothing.
        if (!Directory.Exists(parent)) yield break;
        // Case-insensitive ordering in the current culture fixes which base CleAppareil checks
        // first, and so which key wins when several bases match.
        foreach (string nom in Directory.GetDirectories(parent)
                     .Select(Path.GetFileName)
                     .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            string fichier = Path.Combine(Rep(nom), "MODEFONCTIONNEMENT.ini");
            // Both keys must match exactly; a missing file or key reads as "" and excludes the
            // folder.
            if (IniLit("MODEFONCTIONNEMENT", "MODE", "", fichier) != "CS"
                || IniLit("MODEFONCTIONNEMENT", "SERVEUR_SUR_CE_PC", "", fichier) != "1")
                continue;
            // FIREBIRD/BASE in ConnexionFirebird.ini takes precedence; otherwise the database file
            // is NomFichierBase inside the folder.
            yield return (nom, IniLit("FIREBIRD", "BASE",
                Path.Combine(Rep(nom), ZalriTix.Commun.Dossiers.NomFichierBase),
                Path.Combine(Rep(nom), "ConnexionFirebird.ini")));
        }
    }

    /// <summary>Mot de passe Firebird (ServeurFirebird.dat).</summary>
    private static string MotDePasse() => MotDePasseServeur.Lit();

    /// <summary>Le mot de passe du serveur local est disponible.</summary>
    public static bool Pret => MotDePasse() != "";

    /// <summary>Noms des dossiers du serveur local.</summary>
    public static List<string> Dossiers() => BasesDuServeur().Select(b => b.Nom).ToList();

    private static FbConnection ConnexionService(string chemin, string mdp)
    {
        // Pooling is off, so disposing the connection closes it rather than returning it to a
        // pool; opening waits at most 10 seconds.
        FbConnection cnx = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = "localhost", Port = 3110,
            Database = chemin, UserID = "SYSDBA", Password = mdp, Charset = "UTF8",
            Dialect = 3, ServerType = FbServerType.Default, Pooling = false,
            ConnectionTimeout = 10, ApplicationName = "ELMEFEN-SERVICE"
        }.ToString());
        // Open throws when the server or database is unreachable; callers catch this per base.
        cnx.Open();
        return cnx;
    }

    private static bool DistanceActive(FbConnection cnx)
    {
        try
        {
            using FbCommand cmd = new FbCommand("SELECT FIRST 1 DISTANCE FROM PARAMTEL", cnx);
            // An empty PARAMTEL gives null, turned into 0 and so false; any query error also
            // yields false.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>Codes d'appairage encore en attente (moins de 5 min, sans clé).</summary>
    public static List<string> CodesEnAttente() => Telephones.CodesEnAttente();

    /// <summary>Clé secrète d'un appareil rattaché, si la distance est active.</summary>
    public static byte[]? CleDistance(string idTel) => Telephones.CleDistance(idTel);

    /// <summary>Clé secrète d'un appareil et état de la distance.</summary>
    public static (byte[]? cle, bool distance) CleAppareil(string idTel)
    {
        string mdp = MotDePasse();
        if (mdp == "") return (null, false);
        // Bases are tried one after another until one holds a usable key.
        foreach ((string _, string chemin) in BasesDuServeur())
        {
            // Any failure on one base (connection, query, hex decoding) is ignored and the next
            // base is tried.
            try
            {
                using FbConnection cnx = ConnexionService(chemin, mdp);
                using FbCommand cmd = new FbCommand(
                    "SELECT CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE <> ''", cnx);
                cmd.Parameters.AddWithValue("@T", idTel);
                // Convert.ToString turns a missing row or DBNull into "", which fails the length
                // check below.
                string hex = Convert.ToString(cmd.ExecuteScalar())?.Trim() ?? "";
                // Only a 64-character value is accepted, decoding to a 32-byte key; distance state
                // is read on the same connection.
                if (hex.Length == 64)
                    return (Convert.FromHexString(hex), DistanceActive(cnx));
            }
            catch { }
        }
        return (null, false);
    }

    /// <summary>Droit d'accès valable (CLEINFO du service local).</summary>
    public static bool CleAccesValable()
    {
        try
        {
            // Splitting at the first '|' only, "OK|20991231" gives ["OK", "20991231"]; a reply
            // without '|' fails the length check.
            string[] rep = Demande("TELRALOR-RELAIS-CLEINFO").Split('|', 2);
            // Ordinal comparison of yyyyMMdd strings orders them like dates, so "20991231" against
            // today's date passes; a connection failure thrown by Demande ends up as false.
            return rep[0] == "OK" && rep.Length == 2
                && string.CompareOrdinal(rep[1], DateTime.Today.ToString("yyyyMMdd")) >= 0;
        }
        catch { return false; }
    }

    /// <summary>Retire un appareil rattaché.</summary>
    public static bool RetireAppareil(string idTel)
    {
        string mdp = MotDePasse();
        if (mdp == "") return false;
        bool retire = false;
        // Unlike CleAppareil, every base is visited, so the device is removed wherever it appears.
        foreach ((string _, string chemin) in BasesDuServeur())
        {
            try
            {
                using FbConnection cnx = ConnexionService(chemin, mdp);
                using FbCommand cmd = new FbCommand(
                    "DELETE FROM TELEPHONE WHERE CODETEL = @T AND CLE <> ''", cnx);
                cmd.Parameters.AddWithValue("@T", idTel);
                // True as soon as any base deletes at least one row.
                if (cmd.ExecuteNonQuery() > 0) retire = true;
            }
            catch { }
        }
        return retire;
    }

    /// <summary>Un échange avec le service local.</summary>
    public static string Demande(string ligne)
    {
        using TcpClient tcp = new TcpClient();
        // If the connection is not made within 5 seconds this throws; a refused connection
        // surfaces as an AggregateException from Wait.
        if (!tcp.ConnectAsync("127.0.0.1", 3115).Wait(5000))
            throw new InvalidOperationException("Le service de licence de SelviVia Projet ne répond pas sur ce PC.");
        tcp.ReceiveTimeout = 15000;
        tcp.SendTimeout = 5000;
        using NetworkStream s = tcp.GetStream();
        // The trailing newline marks the end of the request for the service.
        byte[] d = Encoding.UTF8.GetBytes(ligne + "\n");
        s.Write(d, 0, d.Length);
        using StreamReader lec = new StreamReader(s, Encoding.UTF8);
        // Only the first reply line is read; a stream closed without data gives "".
        return (lec.ReadLine() ?? "").Trim();
    }

    /// <summary>Échange renvoyant plusieurs lignes, jusqu'à la ligne de fin.</summary>
    public static List<string>? DemandeLignes(string ligne, string fin)
    {
        using TcpClient tcp = new TcpClient();
        // Timeout and refused connection both give null, unlike Demande, which throws.
        try { if (!tcp.ConnectAsync("127.0.0.1", 3115).Wait(5000)) return null; }
        catch (AggregateException) { return null; }
        tcp.ReceiveTimeout = 15000;
        tcp.SendTimeout = 5000;
        using NetworkStream s = tcp.GetStream();
        byte[] d = Encoding.UTF8.GetBytes(ligne + "\n");
        s.Write(d, 0, d.Length);
        using StreamReader lec = new StreamReader(s, Encoding.UTF8);
        List<string> lignes = new List<string>();
        // At most 1000 lines are read; no terminator within that limit gives null.
        for (int i = 0; i < 1000; i++)
        {
            string? l = lec.ReadLine();
            // A stream closed before the terminator gives null, distinct from an empty list.
            if (l == null) return null;
            l = l.TrimEnd('\r');
            if (l == fin) return lignes;
            // Blank lines are skipped and never returned.
            if (l != "") lignes.Add(l);
        }
        return null;
    }
}
