using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Protocole de l'application téléphone (utf-8, une ligne par message).
///
/// Première ouverture : un code d'appairage (12 caractères affichés sur le PC,
/// par blocs de 4, valide 5 minutes) sert à établir une clé partagée.
/// </summary>
public static class ProtocoleTelephone
{
    public const string EnteteAppairage = "TELRALOR-TEL-APPAIRE";
    public const string EnteteConnexion = "TELRALOR-TEL-MDP";
    public const string Refus = "REFUS";
    /// <summary>Téléphone inconnu de ce PC.</summary>
    public const string Inconnu = "INCONNU";
    /// <summary>Le serveur du PC n'accepte pas les connexions venues d'Internet.</summary>
    public const string NonDistant = "NONDISTANT";
    public const string MessageNonDistant = "Ce dossier n'est pas ouvert à l'accès à distance.\n\nDemandez à votre bureau de l'activer sur le PC (menu Paramétrage, Accès à distance), puis ressaisissez le même code.";
    /// <summary>Durée de validité d'un code d'appairage.</summary>
    public const int DureeCodeMinutes = 5;
    // Préfixe du programme Android.
    public const string PrefixeProgramme = "ELMEFEN-ANDROID-";

    /// <summary>
    /// 32 symbols, so GetInt32 draws each character uniformly; 12 characters carry 60 bits.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sans I, O, 0, 1 (ambigus)
    private const int LongueurCode = 12;

    /// <summary>Nouveau code d'appairage : 12 caractères, présenté par blocs de 4.</summary>
    public static string NouveauCode()
    {
        StringBuilder b = new(LongueurCode);
        for (int i = 0; i < LongueurCode; i++)
            b.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return b.ToString();
    }

    /// <summary>Le code tel qu'affiché sur le PC : XXXX-XXXX-XXXX.</summary>
    public static string Affiche(string code)
    {
        code = Normalise(code);
        StringBuilder b = new();
        for (int i = 0; i < code.Length; i++)
        {
            // A dash before every fourth character except the first: "ABCDEFGHJKLM" gives
            // "ABCD-EFGH-JKLM".
            if (i > 0 && i % 4 == 0)
                b.Append('-');
            b.Append(code[i]);
        }
        return b.ToString();
    }

    /// <summary>Empreinte du code d'appairage : c'est elle que le PC envoie au serveur d'annonce.</summary>
    public static string EmpreinteCode(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("RELAIS-O2C-APPAIRAGE|" + Normalise(code))));

    /// <summary>Pose-t-on un 13e caractère ? On tronque.</summary>
    public static string Masque(string saisi)
    {
        string n = Normalise(saisi);
        // Truncated before formatting, so a 13th typed character is dropped.
        if (n.Length > LongueurCode)
            n = n.Substring(0, LongueurCode);
        return Affiche(n);
    }

    /// <summary>Ne garde que les caractères du code, en majuscules.</summary>
    public static string Normalise(string saisi)
        => new((saisi ?? "").ToUpperInvariant().Where(c => Alphabet.IndexOf(c) >= 0).ToArray());

    /// <summary>
    /// Counts only alphabet characters: "abcd-efgh-jklm" is complete; dashes, spaces, I, O, 0 and 1
    /// are ignored.
    /// </summary>
    public static bool CodeComplet(string saisi) => Normalise(saisi).Length == LongueurCode;

    /// <summary>
    /// Aléa fourni par le PC. La clé d'échange est dérivée du code affiché et de
    /// cet aléa.
    /// </summary>
    public static string NouvelAlea() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Clé d'échange pour le PC et le téléphone au moment du code affiché.</summary>
    public static byte[] CleAppairage(string code, string alea)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(Normalise(code)),
            Encoding.UTF8.GetBytes("SP-APPAIRAGE|" + alea),
            100000, HashAlgorithmName.SHA256, 32);

    /// <summary>Preuve que les deux côtés ont calculé la même clé d'échange, sans la révéler.</summary>
    public static string Preuve(byte[] cleAppairage, string idTelephone, string nom)
    {
        using HMACSHA256 h = new(cleAppairage);
        // Identifier and name are bound into the proof, so a change on either side gives a
        // different value.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes("APPAIRE|" + idTelephone + "|" + nom)));
    }

    /// <summary>
    /// Clé de connexion. Elle dérive de la clé du téléphone et de l'aléa annoncé :
    /// l'aléa change à chaque connexion.
    /// </summary>
    public static byte[] CleConnexion(byte[] cleTelephone, string alea)
    {
        using HMACSHA256 h = new(cleTelephone);
        // A different alea per connection gives a different 32-byte key from the same phone key.
        return h.ComputeHash(Encoding.UTF8.GetBytes("MDP|" + alea));
    }

    /// <summary>AES-GCM. Retourne nonce|chiffré|étiquette en hexadécimal.</summary>
    public static string Chiffre(byte[] cle, string texte)
    {
        // A fresh random 12-byte nonce per message; a nonce must never repeat under the same key.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] clair = Encoding.UTF8.GetBytes(texte);
        byte[] chiffre = new byte[clair.Length];
        byte[] etiquette = new byte[16];
        // The tag is 16 bytes; the key must be 16, 24 or 32 bytes, and the keys derived here are
        // 32.
        using (AesGcm g = new(cle, 16))
            g.Encrypt(nonce, clair, chiffre, etiquette);
        // Length example: a 3-byte text gives 24 + 1 + 6 + 1 + 32 = 64 characters.
        return Convert.ToHexString(nonce) + "|" + Convert.ToHexString(chiffre) + "|" + Convert.ToHexString(etiquette);
    }

    /// <summary>Déchiffre. Lance CryptographicException si la clé est fausse.</summary>
    public static string Dechiffre(byte[] cle, string ligne)
    {
        string[] t = (ligne ?? "").Split('|');
        if (t.Length != 3)
            throw new CryptographicException("Réponse invalide.");
        // Non-hex fields raise FormatException rather than CryptographicException.
        byte[] nonce = Convert.FromHexString(t[0]);
        byte[] chiffre = Convert.FromHexString(t[1]);
        byte[] etiquette = Convert.FromHexString(t[2]);
        byte[] clair = new byte[chiffre.Length];
        using AesGcm g = new(cle, 16);
        // A wrong key or an altered field fails the tag check and throws; nothing is returned.
        g.Decrypt(nonce, chiffre, etiquette, clair);
        return Encoding.UTF8.GetString(clair);
    }

    /// <summary>Comparaison à temps constant.</summary>
    public static bool Egal(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a ?? ""), Encoding.UTF8.GetBytes(b ?? ""));

    /// <summary>Nom -> réseau : la ligne du protocole est séparée par des espaces.</summary>
    public static string NomVersReseau(string nom)
    {
        // Trimmed and limited to 80 characters before Base64, which contains no space and so fits
        // one field of the space-separated line.
        nom = (nom ?? "").Trim();
        if (nom.Length > 80)
            nom = nom.Substring(0, 80);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(nom));
    }
    public static string NomDepuisReseau(string base64)
    {
        string n = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Trim();
        // The limit is applied again on receipt; invalid Base64 throws FormatException.
        return n.Length > 80 ? n.Substring(0, 80) : n;
    }
}

/// <summary>
/// Recherche libre insensible à la casse pour les grilles clientes bornées.
/// Les paramètres sont toujours liés, jamais concaténés dans le SQL.
/// </summary>
public static class RechercheMots
{
    public static string Condition(
        string texte,
        IList<(string Nom, object Valeur)> parametres,
        string prefixe,
        params string[] colonnes)
    {
        // Null or blank text gives "" and adds no parameter; callers must accept an empty
        // condition.
        string[] mots = (texte ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0)
            return "";

        List<string> conditions = [];
        for (int i = 0; i < mots.Length; i++)
        {
            // Names are "@" + prefix + index; two calls on the same list need different prefixes.
            string nom = "@" + prefixe + i;
            // '!' is doubled first, otherwise the escapes added next would be doubled too.
            // Example: "50%_a" becomes "%50!%!_A%".
            string motif = mots[i].ToUpperInvariant()
                .Replace("!", "!!")
                .Replace("%", "!%")
                .Replace("_", "!_");
            parametres.Add((nom, "%" + motif + "%"));
            // Each word must appear in at least one column, and all words must match. Column names
            // go into the SQL text as given.
            conditions.Add("(" + string.Join(" OR ",
                colonnes.Select(c => "UPPER(" + c + ") LIKE " + nom + " ESCAPE '!'")) + ")");
        }
        return "(" + string.Join(" AND ", conditions) + ")";
    }
}

public static class RelaisPC
{
    /// <summary>Pas de téléphone actif pour ce dossier : aucune liaison avec Internet.</summary>
    public const string EtatInactif = "INACTIF";
    /// <summary>Un téléphone actif existe : le PC cherche la liaison sur Internet.</summary>
    public const string EtatConnexion = "CONNEXION";
    /// <summary>Liaison établie.</summary>
    public const string EtatActif = "ACTIF";
    /// <summary>refusé, ou clé inconnue du relais.</summary>
    public const string EtatErreur = "ERREUR";

    private static string AdresseRelais => TunnelTelephone.Relais.Hote;   // réglage SOFTYGEST_RELAIS, sinon 203.0.113.7
    private static int PortRelais => TunnelTelephone.Relais.Port;

    private static Thread _fil;
    private static volatile bool _arret;
    private static TcpClient _controle;
    private static Stream _fluxControle;

    private static string FichierCle => Path.Combine(Dossiers.RepDonneesCommun, "Relais.dat");
    private static string FichierCleAcces => Path.Combine(Dossiers.RepDonneesCommun, "CleDistance.dat");

    /// <summary>Clé d'accès distant (validité et refus éventuel mémorisés entre les séances).</summary>
    public static (string Cle, string Fin, string Refus) InfoCle()
    {
        lock (VerrouCle)
        {
            try
            {
                if (!File.Exists(FichierCleAcces))
                    return ("", "", "");
                string[] l = Encoding.UTF8.GetString(MotDePasseServeur.Dpapi(File.ReadAllBytes(FichierCleAcces), false))
                    .Split('\n');
                // Three lines: access key, validity end, stored refusal; missing lines read as
                // empty.
                return (l.Length > 0 ? l[0] : "", l.Length > 1 ? l[1] : "", l.Length > 2 ? l[2] : "");
            }
            catch
            {
                // Any read or decryption failure reads as "no key".
                return ("", "", "");
            }
        }
    }
    private static void EcritInfoCle(string cle, string fin, string refus)
    {
        lock (VerrouCle)
        {
            Directory.CreateDirectory(Dossiers.RepDonneesCommun);
            // Written under VerrouCle, the lock InfoCle reads under, so this process never reads a
            // half-written file.
            File.WriteAllBytes(FichierCleAcces, MotDePasseServeur.Dpapi(Encoding.UTF8.GetBytes(cle + "\n" + fin + "\n" + refus), true));
        }
    }
    public static string NormaliseCle(string cle)
    {
        string b = new string((cle ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Example: "abcde fghij-klmno pqrst" becomes "ABCDE-FGHIJ-KLMNO-PQRST"; any other length
        // comes back without dashes.
        return b.Length == 20
            ? b.Substring(0, 5) + "-" + b.Substring(5, 5) + "-" + b.Substring(10, 5) + "-" + b.Substring(15, 5)
            : b;
    }
    public static string TexteRefus(string motif)
    {
        string[] m = (motif ?? "").Split(' ');
        // Only the first word selects the text; null or empty input gives an empty first word and
        // the default case.
        switch (m[0])
        {
            case "CLE_ABSENTE": return "aucune clé d'accès distant (accès réservé au contrat de maintenance)";
            case "CLE_INCONNUE": return "clé d'accès distant inconnue";
            // The date arrives as eight digits, year then month then day, and is shown
            // day/month/year; any other form falls to the default text.
            case "CLE_EXPIREE" when m.Length > 1 && m[1].Length == 8: return "clé d'accès distant expirée depuis le " + m[1].Substring(6, 2) + "/" + m[1].Substring(4, 2) + "/" + m[1].Substring(0, 4) + " (contrat de maintenance)";
            case "AUTRE_PC": return "cette clé d'accès distant est déjà utilisée par un autre PC serveur";
            default: return "refus du relais (" + motif + ")";
        }
    }
    public static (bool Ok, string Message) TesteCle(string cle)
    {
        cle = NormaliseCle(cle);
        // NormaliseCle gives 23 characters only for 20 letters and digits: four groups of five
        // plus three dashes.
        if (cle.Length != 23)
            return (false, "la clé doit comporter 20 lettres et chiffres");
        // On first use this creates and stores the PC key file.
        ECDsa ecdsa = ChargeCle();
        using TcpClient tcp = new();
        if (!tcp.ConnectAsync(AdresseRelais, PortRelais).Wait(10000))
            return (false, "relais injoignable (Internet coupé ?)");
        tcp.ReceiveTimeout = 15000;
        tcp.SendTimeout = 15000;
        // A trial answer is OK with the identifier and the validity end in third position, or
        // REFUS followed by a motive.
        string rep = Authentifie(tcp.GetStream(), ecdsa, cle, true);   // essai : le relais ne réclame pas de serveur
        string[] bits = rep.Split(' ');
        if (bits[0] == "OK" && bits.Length >= 3)
        {
            // Stores the new key with its end date and no refusal, then drops the current link so
            // Boucle reconnects with this key; Reveil skips the pending wait.
            EcritInfoCle(cle, bits[2], "");
            FermeControle();
            Reveil.Set();                                              // tout de suite, pas au prochain réveil
            return (true, bits[2]);
        }
        string motif = bits[0] == "REFUS" ? TexteRefus(rep.Substring("REFUS".Length).Trim()) : "réponse inattendue du relais";
        return (false, motif);
    }
    private static string Authentifie(Stream flux, ECDsa cle, string cleAcces, bool essai)
    {
        // First line: "PC", the public key in Base64, then the access key if there is one and
        // "TEST" for a trial; an empty access key adds no field.
        TunnelTelephone.EcritLigne(flux, "PC " + Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo())
            + (cleAcces != "" ? " " + cleAcces : "") + (essai ? " TEST" : ""));
        string[] d = TunnelTelephone.LitLigne(flux).Split(' ');
        if (d.Length != 2 || d[0] != "DEFI")
            throw new IOException("réponse inattendue du relais");
        // Signing the relay's challenge proves possession of the private key matching the public
        // key just sent; the prefix is part of the signed bytes, so both ends must use the same
        // one.
        byte[] sig = cle.SignData(Encoding.ASCII.GetBytes("RELAIS-O2C|" + d[1]), HashAlgorithmName.SHA256);
        TunnelTelephone.EcritLigne(flux, "SIGNE " + Convert.ToBase64String(sig));
        return TunnelTelephone.LitLigne(flux);                        // OK idpc [validitéAu] | REFUS motif
    }

    /// <summary>Au démarrage du serveur du PC.</summary>
    public static void Demarre()
    {
        _arret = false;
        _fil = new Thread(Boucle) { IsBackground = true, Name = "RelaisPC" };
        _fil.Start();
    }

    /// <summary>À la fermeture du serveur du PC : raccroche la liaison et les tunnels encore ouverts.</summary>
    public static void Arrete()
    {
        // _arret is set before waking the loop so it exits instead of reconnecting; closing the
        // control socket unblocks a read in progress.
        _arret = true;
        Reveil.Set();                                                 // débloque l'attente avant les 10 minutes
        FermeControle();
        CoupeTunnels();
    }

    /// <summary>
    /// Un téléphone vient d'apparaître ou de s'appairer : on se connecte tout de
    /// suite au relais au lieu d'attendre.
    /// </summary>
    public static void Relit()
    {
        lock (Verrou)
        {
            // Calls within 3 seconds of the last accepted one are ignored.
            if ((DateTime.Now - _derniereRelecture).TotalSeconds < 3)
                return;                                               // un événement déclenche souvent plusieurs enregistrements
            _derniereRelecture = DateTime.Now;
        }
        // The check runs off the caller's thread; a failure counts as inactive and closes the link
        // and tunnels.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            bool actif;
            try { actif = Telephones.DistanceActiveSurCePC(); } catch { actif = false; }
            if (!actif)
            {
                FermeControle();
                CoupeTunnels();
            }
            Reveil.Set();
        });
    }

    /// <summary>Coupe les tunnels encore ouverts.</summary>
    private static void CoupeTunnels()
    {
        // A snapshot, since tunnel threads remove themselves meanwhile; Shutdown first so blocked
        // reads on those threads return.
        foreach (TcpClient c in Tunnels.Keys.ToList())
        {
            try { c.Client.Shutdown(SocketShutdown.Both); } catch { }
            try { c.Dispose(); } catch { }
        }
    }
    private static readonly object VerrouEcriture = new();
    private static readonly AutoResetEvent Reveil = new(false);     // pour se reconnecter tout de suite quand un téléphone apparaît
    private static readonly Dictionary<string, DateTime> CodesAnnonces = new();
    private static readonly object Verrou = new();
    private static DateTime _derniereRelecture = DateTime.MinValue;

    private static ECDsa ChargeCle()
    {
        // This key is the PC's identity on the relay: IdRelais is derived from its public key, so
        // a new file means a new identity.
        ECDsa cle = new ECDsaOpenSsl(ECCurve.NamedCurves.nistP256);   // ECDsa.Create lève NotImplementedException sous Mono
        if (File.Exists(FichierCle))
        {
            cle.ImportPkcs8PrivateKey(MotDePasseServeur.Dpapi(File.ReadAllBytes(FichierCle), false), out _);
            return cle;
        }
        Directory.CreateDirectory(Dossiers.RepDonneesCommun);
        File.WriteAllBytes(FichierCle, MotDePasseServeur.Dpapi(cle.ExportPkcs8PrivateKey(), true));
        return cle;
    }

    private static void Boucle()
    {
        ECDsa cle;
        try
        {
            cle = ChargeCle();
            IdRelais = TunnelTelephone.IdDepuisCle(cle.ExportSubjectPublicKeyInfo());
        }
        catch (Exception ex)
        {
            // Without its key the PC cannot authenticate; the thread ends and the state stays in
            // error.
            Etat = EtatErreur + "|Clé du PC illisible : " + ex.Message;
            return;
        }
        int attente = 5;
        while (!_arret)
        {
            bool actif;
            try { actif = Telephones.DistanceActiveSurCePC(); }
            catch { actif = false; }
            if (!actif)
            {
                Etat = EtatInactif;
                // Reveil is an auto-reset event: a Set while nobody waits makes the next wait
                // return at once.
                Reveil.WaitOne(TimeSpan.FromMinutes(10));   // un téléphone peut apparaître n'importe quand
                attente = 5;
                continue;
            }
            Etat = EtatConnexion;
            try { Liaison(cle); attente = 5; }
            catch (RefusRelais ex)
            {
                // refus propre du relais : on attend
                Etat = EtatErreur + "|" + ex.Message;
                if (_arret)
                    break;
                // An explicit refusal waits up to 10 minutes instead of the short backoff;
                // TesteCle or Relit can wake it earlier.
                Reveil.WaitOne(TimeSpan.FromMinutes(10));   // le contrat ou le PC peut revenir
                continue;
            }
            catch (Exception ex) { Etat = EtatErreur + "|" + ex.Message; }
            if (_arret)
                break;
            Reveil.WaitOne(TimeSpan.FromSeconds(attente));
            // Backoff after ordinary failures: 5, 10, 20, 40, then 60 seconds between attempts; it
            // goes back to 5 after a link ends normally or the PC becomes inactive.
            attente = Math.Min(attente * 2, 60);
        }
    }

    /// <summary>Une connexion au relais ; si plus aucun téléphone n'est actif, on ferme.</summary>
    private static void Liaison(ECDsa cle)
    {
        using TcpClient t = new();
        // Published under Verrou so FermeControle, called from Arrete, TesteCle or Relit, can
        // dispose it; disposing makes the blocked read below throw and ends this link.
        lock (Verrou) _controle = t;
        try
        {
            if (!t.ConnectAsync(AdresseRelais, PortRelais).Wait(10000))
                throw new IOException("relais injoignable (Internet coupé ?)");
            TunnelTelephone.GardeEnVie(t.Client);                 // NAT domestique : pas de silence prolongé

            t.ReceiveTimeout = 15000;
            t.SendTimeout = 15000;
            NetworkStream flux = t.GetStream();
            (string cleAcces, string fin, string refus) = InfoCle();
            string rep = Authentifie(flux, cle, cleAcces, false);
            string[] h = rep.Split(' ');
            if (h[0] == "REFUS")
            {
                // clé absente ou refusée : on mémorise, on n'insiste qu'après un changement de clé
                string motif = TexteRefus(rep.Substring("REFUS".Length).Trim());
                EcritInfoCle(cleAcces, fin, motif);
                throw new RefusRelais(motif);
            }
            // The relay must echo the identifier derived from this PC's public key; any other
            // answer, including an empty line from a closed socket, counts as a failure and is
            // retried with backoff.
            if (h.Length < 2 || h[0] != "OK" || h[1] != IdRelais)
                throw new IOException("le relais a refusé le PC");
            if (h.Length >= 3)                                        // date de fin renouvelée
            {
                // Written only when the end date changed or a stored refusal must be cleared.
                if (h[2] != fin || refus != "")
                    EcritInfoCle(cleAcces, h[2], "");
            }
            Etat = EtatActif;
            lock (VerrouEcriture)
            {
                _fluxControle = flux;
                // A new link starts with an empty list, so every pending code is announced again
                // on it.
                CodesAnnonces.Clear();
            }
            AnnonceCodes();
            // After the handshake the relay's PING lines keep the stream busy; 90 seconds without
            // any line makes the read throw, and Boucle reconnects.
            t.ReceiveTimeout = 90000;
            DateTime prochainContratOk = DateTime.Now.AddMinutes(10);
            while (!_arret)
            {
                string m = TunnelTelephone.LitLigne(flux);
                if (m == "")
                    throw new IOException("liaison coupée");
                string[] b = m.Split(' ');
                if (b[0] == "REFUS")
                {
                    // le relais retire le PC : on mémorise le motif, on cesse les tunnels, on réessaiera au réveil suivant
                    string motif = TexteRefus(m.Substring("REFUS".Length).Trim());
                    // Keeps the stored key and end date; only the refusal motive changes.
                    var (cleActuelle, ancienne, _) = InfoCle();
                    EcritInfoCle(cleActuelle, ancienne, motif);
                    CoupeTunnels();
                    throw new RefusRelais(motif);
                }
                if (b[0] == "PING")
                {
                    // AnnonceCodes writes on this same stream from other threads; every write goes
                    // under VerrouEcriture so lines never interleave.
                    lock (VerrouEcriture) TunnelTelephone.EcritLigne(flux, "PONG");
                    AnnonceCodes();
                    // Une coupure locale (paramétrage, contrat échu) doit refermer
                    // cette liaison. Un échec local ne change pas cette liaison.
                    if (DateTime.Now > prochainContratOk)
                    {
                        prochainContratOk = DateTime.Now.AddMinutes(10);
                        bool actif;
                        try { actif = Telephones.DistanceActiveSurCePC(); }
                        catch { actif = true; }
                        if (!actif)
                        {
                            CoupeTunnels();
                            return;
                        }
                    }
                }
                else if (b.Length == 3 && b[0] == "OUVRE" && TunnelTelephone.Hexa(b[1], 32) && b[2] == "APPAIRAGE")
                {   // le relais nomme le canal : plusieurs appairages peuvent attendre ensemble
                    string jeton = b[1];
                    // Each channel gets its own thread so the control loop keeps reading.
                    new Thread(() => PourAppairage(jeton)) { IsBackground = true, Name = "RelaisAppairage" }.Start();
                }
                else if (b.Length == 2 && b[0] == "OUVRE" && TunnelTelephone.Hexa(b[1], 32))
                {
                    string jeton = b[1];
                    new Thread(() => PourTelephone(jeton)) { IsBackground = true, Name = "RelaisTelephone" }.Start();
                }
            }
        }
        finally
        {
            lock (Verrou)
                if (_controle == t)
                    _controle = null;
            lock (VerrouEcriture)
                _fluxControle = null;
            t.Dispose();
            // An error state is kept; only an active state falls back to "connecting".
            if (Etat == EtatActif)
                Etat = EtatConnexion;
        }
    }

    private static void FermeControle()
    {
        lock (Verrou)
            try { _controle?.Dispose(); } catch { }
    }

    /// <summary>Le relais ouvre un canal pour le téléphone : on le relie au serveur du PC.</summary>
    private static void PourTelephone(string jeton)
    {
        try
        {
            using TcpClient t = new();
            // Registered before connecting so CoupeTunnels can cut it even during the connect;
            // Retrait, disposed before t, removes it whatever happens.
            Tunnels.TryAdd(t, 0);
            using Retrait _ = new(t);
            if (!t.ConnectAsync(AdresseRelais, PortRelais).Wait(10000))
                return;
            TunnelTelephone.GardeEnVie(t.Client);
            t.ReceiveTimeout = 15000;
            t.SendTimeout = 15000;
            NetworkStream flux = t.GetStream();
            // This first line ties the new connection to the channel the relay announced with
            // OUVRE.
            TunnelTelephone.EcritLigne(flux, "DONNEES " + jeton);
            TunnelTelephone.ServeurPC(flux, Telephones.CleDistance,
                (cible, idTel) =>
                {
                    if (cible == 'D')
                    {
                        // La distribution envoie d'abord ses en-têtes, puis un flux
                        // binaire qui peut rester immobile pendant que l'utilisateur lit :
                        // pas d'expiration.
                        t.ReceiveTimeout = 0;
                        t.SendTimeout = 0;
                        return DocumentsDistantsServeur.Ouvre(idTel);
                    }
                    // Target 'F' goes to local port 3110, any other target except 'D' to the
                    // licence service port.
                    int port = cible == 'F' ? 3110 : ServiceLicence.Port;
                    TcpClient local = new();
                    local.Connect(System.Net.IPAddress.Loopback, port);
                    local.NoDelay = true;
                    // Il faut laisser lire et écrire à l'allure du moteur local.
                    t.ReceiveTimeout = 0;
                    t.SendTimeout = 0;
                    // The stream owns the local socket, so closing it closes the loopback
                    // connection.
                    return new NetworkStream(local.Client, true);
                });
        }
        catch (Exception)
        {
            // la session s'achève
        }
    }
    private static readonly ConcurrentDictionary<TcpClient, byte> Tunnels = new();

    /// <summary>Annonce au relais les codes d'appairage en attente sur ce PC.</summary>
    public static void AnnonceCodes()
    {
        List<string> codes;
        try { codes = Telephones.CodesEnAttente(); }
        catch { return; }
        lock (VerrouEcriture)
        {
            if (_fluxControle == null)
                return;
            // Expired fingerprints are purged first, so a code still pending after six minutes is
            // announced again.
            foreach (string perime in CodesAnnonces.Where(c => c.Value < DateTime.Now).Select(c => c.Key).ToList())
                CodesAnnonces.Remove(perime);
            foreach (string code in codes)
            {
                // The relay only receives the SHA-256 fingerprint, 64 hex characters, never the
                // code itself.
                string empreinte = ProtocoleTelephone.EmpreinteCode(code);
                if (CodesAnnonces.ContainsKey(empreinte))
                    continue;
                // On a write failure the code is not recorded, so it is announced again on the
                // next link.
                try { TunnelTelephone.EcritLigne(_fluxControle, "ATTEND " + empreinte); }
                catch { return; }
                // Six minutes, one more than the five-minute code validity, so a code is not
                // announced twice while it can still be used.
                CodesAnnonces[empreinte] = DateTime.Now.AddMinutes(6);
            }
        }
    }

    /// <summary>Le relais ouvre un canal d'appairage : on répond au téléphone.</summary>
    private static void PourAppairage(string jeton)
    {
        try
        {
            using TcpClient t = new();
            // This channel is not added to Tunnels, so CoupeTunnels leaves it; the 30-second read
            // timeout bounds the wait for the phone's first line.
            if (!t.ConnectAsync(AdresseRelais, PortRelais).Wait(10000))
                return;
            t.ReceiveTimeout = 30000;
            t.SendTimeout = 15000;
            NetworkStream flux = t.GetStream();
            TunnelTelephone.EcritLigne(flux, "DONNEES " + jeton);
            string ligne = TunnelTelephone.LitLigne(flux).Trim();
            // The first line must be the pairing header followed by a space; the rest of the line
            // goes to RepondAppairage.
            if (!ligne.StartsWith(ProtocoleTelephone.EnteteAppairage + " "))
                return;
            Telephones.RepondAppairage(flux, ligne.Substring(ProtocoleTelephone.EnteteAppairage.Length + 1).Trim(), true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Retire le tunnel de la liste en quittant le bloc, quoi qu'il arrive.</summary>
    private readonly struct Retrait : IDisposable
    {
        private readonly TcpClient _client;
        public Retrait(TcpClient client) => _client = client;
        public void Dispose() => Tunnels.TryRemove(_client, out _);
    }
    public static string IdRelais { get; private set; } = "";
    private static readonly object VerrouCle = new();

    public static string Etat { get; private set; } = EtatInactif;

    /// <summary>Le relais refuse avec un motif explicite : ce n'est pas un aléa, on n'insiste pas vite.</summary>
    private sealed class RefusRelais : IOException
    {
        /// <summary>
        /// Derives from IOException, so catches of IOException or Exception also take it; Boucle
        /// catches it first to apply the long wait.
        /// </summary>
        public RefusRelais(string message) : base(message) { }
    }
}

public static class RenduTexteGdi
{
    public static void Active(Syncfusion.WinForms.DataGrid.SfDataGrid t)
    {
        t.CellRenderers["TextBox"] = new TexteGdi(t);
        t.CellRenderers["Numeric"] = new NumeriqueGdi(t);
        t.CellRenderers["DateTime"] = new DateGdi(t);
        t.CellRenderers["TableSummary"] = new TotalGdi(t);
        t.CellRenderers["CheckBox"] = new CaseArrondie(t);
        t.CellRenderers["ComboBox"] = new ComboGdi(t);
    }

    internal static bool EnSaisie(Syncfusion.WinForms.DataGrid.SfDataGrid g, Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rc)
        => g.CurrentCell != null && g.CurrentCell.IsEditing
           && g.CurrentCell.RowIndex == rc.RowIndex && g.CurrentCell.ColumnIndex == rc.ColumnIndex;

    internal static void Dessine(
        Graphics g,
        Rectangle r,
        string texte,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase colonne,
        HorizontalAlignment? alignementParDefaut = null)
    {
        // The background is always filled, even for empty text; CaseArrondie relies on this to
        // paint its cell.
        using (SolidBrush fond = new(style.BackColor))
            g.FillRectangle(fond, r);

        if (string.IsNullOrEmpty(texte))
            return;

        Padding m = style.TextMargins;
        r = new Rectangle(r.X + m.Left, r.Y + m.Top,
            r.Width - m.Left - m.Right, r.Height - m.Top - m.Bottom);
        if (r.Width <= 0 || r.Height <= 0)
            return;

        // The default alignment applies only when the style sets none.
        HorizontalAlignment align = !style.HasHorizontalAlignment && alignementParDefaut.HasValue
            ? alignementParDefaut.Value
            : style.HorizontalAlignment;

        // NoPrefix shows '&' literally; PreserveGraphicsTranslateTransform keeps the grid's
        // drawing offset.
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoClipping | TextFormatFlags.PreserveGraphicsTranslateTransform
            | (align == HorizontalAlignment.Right ? TextFormatFlags.Right
               : align == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
               : TextFormatFlags.Left);
        flags |= style.VerticalAlignment == System.Windows.Forms.VisualStyles.VerticalAlignment.Top ? TextFormatFlags.Default
               : style.VerticalAlignment == System.Windows.Forms.VisualStyles.VerticalAlignment.Bottom
                   ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter;
        // Wrapping columns break on words; others stay on one line.
        flags |= colonne?.GridColumn?.AllowTextWrapping == true ? TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak
               : TextFormatFlags.SingleLine;

        TextRenderer.DrawText(g, texte, style.GetFont(), r, style.TextColor, flags);
    }
}

/// <summary>Texte tracé en GDI, sauf pendant la saisie.</summary>
internal class TexteGdi : Syncfusion.WinForms.DataGrid.Renderers.GridTextBoxCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public TexteGdi(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
    {
        if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
        {
            // Cellule en cours de saisie : trace normale, sinon la zone reste
            // figée pendant qu'on tape.
            base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
            return;
        }
        RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column);
    }
}

/// <summary>Nombre tracé en GDI, à droite par défaut, sauf pendant la saisie.</summary>
internal class NumeriqueGdi : Syncfusion.WinForms.DataGrid.Renderers.GridNumericCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public NumeriqueGdi(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
    {
        if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
            base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
        else
            RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column, HorizontalAlignment.Right);
    }
}

/// <summary>Date tracée en GDI, sauf pendant la saisie.</summary>
internal class DateGdi : Syncfusion.WinForms.DataGrid.Renderers.GridDateTimeCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public DateGdi(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
    {
        if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
            base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
        else
            RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column);
    }
}

/// <summary>Texte choisi dans une liste, tracé en GDI, sauf pendant la saisie.</summary>
internal class ComboGdi : Syncfusion.WinForms.DataGrid.Renderers.GridComboBoxCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public ComboGdi(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
    {
        if (RenduTexteGdi.EnSaisie(_grille, rowColumnIndex))
            base.OnRender(paint, cellRect, cellValue, style, column, rowColumnIndex);
        else
            RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column);
    }
}

/// <summary>Ligne des totaux tracée en GDI, à droite par défaut.</summary>
internal class TotalGdi : Syncfusion.WinForms.DataGrid.Renderers.GridTableSummaryCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public TotalGdi(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
        => RenduTexteGdi.Dessine(paint, cellRect, cellValue, style, column, HorizontalAlignment.Right);
}

/// <summary>Case à cocher aux coins arrondis, centrée dans la cellule.</summary>
internal class CaseArrondie : Syncfusion.WinForms.DataGrid.Renderers.GridCheckBoxCellRenderer
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _grille;
    public CaseArrondie(Syncfusion.WinForms.DataGrid.SfDataGrid grille) { _grille = grille; }

    protected override void OnRender(Graphics paint, Rectangle cellRect, string cellValue,
        Syncfusion.WinForms.DataGrid.Styles.CellStyleInfo style,
        Syncfusion.WinForms.DataGrid.DataColumnBase column,
        Syncfusion.WinForms.GridCommon.ScrollAxis.RowColumnIndex rowColumnIndex)
    {
        RenduTexteGdi.Dessine(paint, cellRect, "", style, column);
        // Box side: at most 14, and 4 less than the smaller cell side; a 20×18 cell gives 14, a
        // 10-high cell gives 6, and at 4 or less nothing is drawn.
        int c = Math.Min(14, Math.Min(cellRect.Width, cellRect.Height) - 4);
        if (c <= 4)
            return;
        Rectangle r = new(cellRect.X + (cellRect.Width - c) / 2, cellRect.Y + (cellRect.Height - c) / 2, c, c);
        // "1" or "True" in any case counts as checked.
        bool cochee = cellValue == "1" || string.Equals(cellValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        System.Drawing.Drawing2D.SmoothingMode avant = paint.SmoothingMode;
        paint.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (System.Drawing.Drawing2D.GraphicsPath p = new())
        {
            const int a = 6;   // diamètre des coins
            p.AddArc(r.X, r.Y, a, a, 180, 90);
            p.AddArc(r.Right - a, r.Y, a, a, 270, 90);
            p.AddArc(r.Right - a, r.Bottom - a, a, a, 0, 90);
            p.AddArc(r.X, r.Bottom - a, a, a, 90, 90);
            p.CloseFigure();
            using (SolidBrush fond = new(cochee ? Theme.Bordeaux : Color.White))
                paint.FillPath(fond, p);
            using (Pen bord = new(cochee ? Theme.Bordeaux : Theme.Bordure))
                paint.DrawPath(bord, p);
        }
        // For a side of 14 the tick runs through (X+3, Y+7), (X+6, Y+10), (X+11, Y+3).
        if (cochee)
            using (Pen coche = new(Color.White, 2))
                paint.DrawLines(coche, new[] { new Point(r.X + 3, r.Y + c / 2), new Point(r.X + c / 2 - 1, r.Bottom - 4), new Point(r.Right - 3, r.Y + 3) });
        // The Graphics is shared with the rest of the grid paint, so the previous smoothing is
        // restored.
        paint.SmoothingMode = avant;
    }
}
