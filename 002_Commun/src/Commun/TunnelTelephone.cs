using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalriTix.Commun;

/// <summary>
/// Tunnel d'un appareil (téléphone ou PC portable) vers le PC serveur, par le relais d'BELVIDEX. : le relais
/// recopie les octets entre deux connexions sortantes, sans pouvoir les lire (voir FEN_TIPSACCESDISTANT).
///
/// Dans le tunnel, l'appareil et le PC serveur se prouvent qu'ils connaissent la clé du téléphone, sans la
/// transmettre ; puis tout passe en AES-256-GCM, une clé par sens, tirée de la clé du téléphone et d'un aléa
/// de chaque côté. Chaque bloc porte son numéro d'ordre dans le nonce et sa longueur en donnée associée :
/// une donnée modifiée, rejouée ou déplacée en route coupe le tunnel.
///
/// Cibles : F = base Firebird (port 3110), L = service de licence (3115), D = documents.
/// </summary>
public static class TunnelTelephone
{
    /// <summary>Le relais d'BELVIDEX. Le réglage SOFTYGEST_RELAIS (hôte[:port]) le remplace (relais de test).</summary>
    public static (string Hote, int Port) Relais
    {
        get
        {
            string r = (Environment.GetEnvironmentVariable("SOFTYGEST_RELAIS") ?? "").Trim();
            if (r == "") return ("203.0.113.7", 443);
            // Split at the last colon: "relais.test:8443" gives ("relais.test", 8443). If the port
            // does not parse, or the colon is at index 0, the whole value is the host and the port
            // is 443.
            int i = r.LastIndexOf(':');
            return i > 0 && int.TryParse(r.Substring(i + 1), out int p) ? (r.Substring(0, i), p) : (r, 443);
        }
    }

    /// <summary>Les cibles qu'un appareil peut demander.</summary>
    public const string Cibles = "FLD";

    private const int Bloc = 16 * 1024;
    private const int Etiquette = 16;

    /// <summary>Écrit une ligne (utf-8, terminée par \n).</summary>
    public static void EcritLigne(Stream flux, string ligne)
    {
        byte[] d = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(d, 0, d.Length);
        flux.Flush();
    }

    /// <summary>
    /// Lit une ligne, octet par octet : rien de plus n'est pris au flux, qui continue ensuite en brut.
    /// Rend "" à la fin du flux.
    /// </summary>
    public static string LitLigne(Stream flux)
    {
        using MemoryStream m = new();
        while (true)
        {
            // Reads one byte at a time so nothing after the newline is consumed, because the
            // encrypted blocks follow on the same stream. A last line without a newline is
            // returned as is.
            int b = flux.ReadByte();
            if (b < 0 || b == '\n')
                break;
            m.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(m.ToArray()).TrimEnd('\r');
    }

    /// <summary>Vrai si s fait exactement longueur chiffres hexadécimaux.</summary>
    public static bool Hexa(string s, int longueur) => s != null && s.Length == longueur && s.All(char.IsAsciiHexDigit);

    /// <summary>Identifiant du PC serveur chez le relais : le début (16 octets) de l'empreinte SHA-256 de sa clé publique.</summary>
    public static string IdDepuisCle(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki), 0, 16);

    /// <summary>Garde la connexion vivante à travers les box (NAT) : sondes TCP après 30 s de silence.</summary>
    public static void GardeEnVie(Socket s)
    {
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            byte[] v = new byte[12];
            BitConverter.GetBytes(1).CopyTo(v, 0);          // actif
            BitConverter.GetBytes(30000).CopyTo(v, 4);      // silence avant la première sonde
            BitConverter.GetBytes(10000).CopyTo(v, 8);      // entre deux sondes
            s.IOControl(IOControlCode.KeepAliveValues, v, null);
        }
        catch (Exception) { }                               // sinon, les délais du système
    }

    /// <summary>Deux sockets reliées l'une à l'autre sur la boucle locale.</summary>
    public static (Socket, Socket) PaireLocale()
    {
        // Port 0 lets the system pick a free port. The listener is only needed for this one
        // accept.
        TcpListener ecoute = new(IPAddress.Loopback, 0);
        ecoute.Start();
        try
        {
            Socket a = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            // Connect completes before AcceptSocket because the listener's backlog holds the
            // pending connection.
            a.Connect((IPEndPoint)ecoute.LocalEndpoint);
            Socket b = ecoute.AcceptSocket();
            b.NoDelay = true;
            return (a, b);
        }
        finally { ecoute.Stop(); }
    }

    /// <summary>
    /// Bout PC serveur d'un tunnel ouvert par le relais : l'appareil s'annonce, le PC lui prouve connaître sa
    /// clé, l'appareil prouve la sienne en nommant sa cible ; la cible ouverte, tout est relayé jusqu'à la fin.
    /// </summary>
    /// <param name="cleDe">clé de l'appareil, null s'il est inconnu ou si l'accès à distance n'est pas ouvert</param>
    /// <param name="ouvre">ouvre, pour l'appareil nommé, le flux local de la cible</param>
    public static void ServeurPC(Stream flux, Func<string, byte[]?> cleDe, Func<char, string, Stream> ouvre)
    {
        string[] a = LitLigne(flux).Trim().Split(' ');
        if (a.Length != 2 || !Hexa(a[0], 32) || !Hexa(a[1], 32)) { EcritLigne(flux, "REFUS"); return; }
        string idTel = a[0], nT = a[1];
        // The lookup and ouvre use the upper-case form, while both proofs use idTel exactly as
        // received.
        byte[]? cle = cleDe(idTel.ToUpperInvariant());
        if (cle == null) { EcritLigne(flux, "INCONNU"); return; }
        string nP = Alea();
        // The PC proves first, over its own fresh nP, so each session's proof differs and an old
        // one cannot be replayed.
        EcritLigne(flux, nP + " " + Preuve(cle, "PC", idTel, nT, nP, ""));
        string[] r = LitLigne(flux).Trim().Split(' ');
        // The device's proof covers its chosen target, so the target cannot be changed in transit
        // without the check failing. FixedTimeEquals does not reveal how many characters matched.
        if (r.Length != 2 || r[0].Length != 1 || Cibles.IndexOf(r[0][0]) < 0
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r[1]), Encoding.ASCII.GetBytes(Preuve(cle, "APPAREIL", idTel, nT, nP, r[0]))))
        {
            EcritLigne(flux, "REFUS");
            return;
        }
        Stream local;
        // Any failure to open the target gets REFUS, the same answer as a bad proof.
        try { local = ouvre(r[0][0], idTel.ToUpperInvariant()); }
        catch (Exception) { EcritLigne(flux, "REFUS"); return; }
        EcritLigne(flux, "OK");
        // The PC sends with the PC>APPAREIL key and receives with APPAREIL>PC. The device uses the
        // mirror order, and swapping them makes every block fail to decrypt.
        Relie(flux, local, Cle(cle, "PC>APPAREIL", nT, nP), Cle(cle, "APPAREIL>PC", nT, nP));
    }

    /// <summary>
    /// Bout appareil : ouvre par le relais un tunnel vers la cible du PC serveur idRelais. Rend la connexion (à
    /// fermer après usage), son flux, puis les clés d'envoi et de réception à passer à <see cref="Relie"/>.
    /// Lève une exception au message lisible en cas d'échec.
    /// </summary>
    public static (TcpClient Tuyau, Stream Flux, byte[] Envoi, byte[] Reception) OuvreDepuisTelephone(string idRelais, string idTel, byte[] cle, char cible)
    {
        (string hote, int port) = Relais;
        TcpClient t = new();
        try
        {
            bool joint;
            // The connection attempt is capped at 10 s. A failed connect surfaces as an exception
            // from Wait and is treated like a timeout.
            try { joint = t.ConnectAsync(hote, port).Wait(10000); }
            catch (Exception) { joint = false; }
            if (!joint)
                throw new IOException("Impossible de joindre le relais d'BELVIDEX. Vérifiez la connexion Internet de ce PC.");
            GardeEnVie(t.Client);
            t.NoDelay = true;
            t.ReceiveTimeout = 20000;
            t.SendTimeout = 15000;
            NetworkStream s = t.GetStream();
            EcritLigne(s, "TEL " + idRelais);
            string r = LitLigne(s).Trim();
            if (r != "OK")
                throw new IOException(r == "ABSENT"
                    ? "Le PC serveur n'est pas relié au relais : il est éteint, sans Internet, ou son accès à distance est coupé."
                    : "Le relais a refusé la connexion.");
            string nT = Alea();
            EcritLigne(s, idTel + " " + nT);
            string[] d = LitLigne(s).Trim().Split(' ');
            if (d.Length == 1 && d[0] == "INCONNU")
                throw new IOException("Le PC serveur ne reconnaît pas cet appareil (autorisation retirée, ou accès à distance décoché pour ce dossier).");
            // d[0] is the PC's nonce nP. The PC's proof is checked before the device sends its
            // own.
            if (d.Length != 2 || !Hexa(d[0], 32)
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(d[1]), Encoding.ASCII.GetBytes(Preuve(cle, "PC", idTel, nT, d[0], ""))))
                throw new IOException("Le PC serveur n'a pas prouvé son identité : connexion abandonnée.");
            EcritLigne(s, cible + " " + Preuve(cle, "APPAREIL", idTel, nT, d[0], cible.ToString()));
            if (LitLigne(s).Trim() != "OK")
                throw new IOException("Le PC serveur a refusé la connexion.");
            t.ReceiveTimeout = 0;                           // la base peut rester longtemps sans échange
            t.SendTimeout = 0;
            return (t, s, Cle(cle, "APPAREIL>PC", nT, d[0]), Cle(cle, "PC>APPAREIL", nT, d[0]));
        }
        catch (Exception)
        {
            // On any failure the connection is closed here. On success the caller owns it.
            t.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Relaie dans les deux sens entre le tunnel (chiffré) et le flux local (en clair), jusqu'à la fin des deux
    /// sens ; ferme ensuite les deux flux. La fin d'un sens s'annonce par un bloc vide chiffré.
    /// </summary>
    public static void Relie(Stream tunnel, Stream local, byte[] cleEnvoi, byte[] cleReception)
    {
        // This is a background thread, so a blocked send does not keep the process alive.
        // Receiving runs on the caller's thread.
        Thread envoi = new(() => Envoie(local, tunnel, cleEnvoi)) { IsBackground = true, Name = "TunnelEnvoi" };
        envoi.Start();
        bool fini = Recoit(tunnel, local, cleReception);
        // Closing the local stream is what makes Envoie's read return or fail, so it sends its end
        // block and the thread exits. Join below depends on this.
        Ferme(local);                                       // fin pour le programme local ; l'envoi s'achève
        if (!fini)
            Ferme(tunnel);                                  // coupé ou altéré : tout s'arrête
        envoi.Join();
        Ferme(tunnel);
    }

    private static void Envoie(Stream local, Stream tunnel, byte[] cle)
    {
        byte[] tampon = new byte[Bloc];
        ulong numero = 0;
        using AesGcm g = new(cle, Etiquette);
        try
        {
            while (true)
            {
                int n;
                try { n = local.Read(tampon, 0, tampon.Length); }
                catch (Exception) { n = 0; }
                // Block layout is a 4-byte big-endian length n, then n ciphertext bytes, then the
                // 16-byte tag. For n = 100 the block is 120 bytes.
                byte[] bloc = new byte[4 + n + Etiquette];
                BinaryPrimitives.WriteInt32BigEndian(bloc.AsSpan(0, 4), n);
                byte[] clair = new byte[n], chiffre = new byte[n], etiquette = new byte[Etiquette];
                Buffer.BlockCopy(tampon, 0, clair, 0, n);
                // Nonce numbers run 0, 1, 2… and each direction has its own key, so a nonce is
                // never reused under one key. The 4-byte length header is the associated data, so
                // changing it in transit makes decryption fail on the other side.
                g.Encrypt(Nonce(numero++), clair, chiffre, etiquette, bloc.AsSpan(0, 4).ToArray());
                Buffer.BlockCopy(chiffre, 0, bloc, 4, n);
                Buffer.BlockCopy(etiquette, 0, bloc, 4 + n, Etiquette);
                tunnel.Write(bloc, 0, bloc.Length);
                if (n == 0)
                    break;
            }
        }
        catch (Exception) { Ferme(tunnel); }
    }

    /// <summary>Vrai si l'autre bout a annoncé la fin ; faux si le tunnel est coupé ou un bloc faux.</summary>
    private static bool Recoit(Stream tunnel, Stream local, byte[] cle)
    {
        ulong numero = 0;
        byte[] entete = new byte[4];
        using AesGcm g = new(cle, Etiquette);
        try
        {
            while (true)
            {
                if (!LitTout(tunnel, entete))
                    return false;
                int n = BinaryPrimitives.ReadInt32BigEndian(entete);
                // This is checked before allocating. A length above 16 KiB, which Envoie never
                // writes, ends the tunnel.
                if (n < 0 || n > Bloc)
                    return false;
                byte[] chiffre = new byte[n], etiquette = new byte[Etiquette], clair = new byte[n];
                if (!LitTout(tunnel, chiffre) || !LitTout(tunnel, etiquette))
                    return false;
                // Decrypt throws on an altered, replayed or reordered block before anything
                // reaches the local stream, and the catch below turns that into false.
                g.Decrypt(Nonce(numero++), chiffre, etiquette, clair, entete);
                // Only an authenticated empty block counts as the end. A stream cut without one
                // returns false.
                if (n == 0)
                    return true;
                local.Write(clair, 0, n);
            }
        }
        catch (Exception) { return false; }
    }

    private static bool LitTout(Stream s, byte[] tampon)
    {
        int lu = 0;
        // Read may return fewer bytes than asked. A return of 0 means the stream ended before the
        // buffer was full.
        while (lu < tampon.Length)
        {
            int n = s.Read(tampon, lu, tampon.Length - lu);
            if (n <= 0)
                return false;
            lu += n;
        }
        return true;
    }

    private static byte[] Nonce(ulong numero)
    {
        byte[] n = new byte[12];
        // The 12-byte nonce is 4 zero bytes followed by the counter in big-endian. Block 1 gives
        // eleven zero bytes and then 01.
        BinaryPrimitives.WriteUInt64BigEndian(n.AsSpan(4), numero);
        return n;
    }

    /// <summary>
    /// 16 random bytes become 32 upper-case hex characters, the form Hexa(…, 32) expects on the
    /// other side.
    /// </summary>
    private static string Alea() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private static string Preuve(byte[] cle, string qui, string idTel, string nT, string nP, string cible)
    {
        using HMACSHA256 h = new(cle);
        // The role label keeps one side's proof from being replayed as the other's, and both
        // nonces tie it to one session. The result is 64 hex characters.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes("TUNNEL|" + qui + "|" + idTel + "|" + nT + "|" + nP + "|" + cible)));
    }

    private static byte[] Cle(byte[] cle, string sens, string nT, string nP)
    {
        using HMACSHA256 h = new(cle);
        // The 32-byte HMAC output is the AES-256 key. The direction label gives each direction a
        // distinct key from the same nonces.
        return h.ComputeHash(Encoding.UTF8.GetBytes("TUNNEL-CLE|" + sens + "|" + nT + "|" + nP));
    }

    private static void Ferme(Stream s)
    {
        // Relie can call this twice on the tunnel, so dispose errors are ignored.
        try { s.Dispose(); } catch (Exception) { }
    }
}
