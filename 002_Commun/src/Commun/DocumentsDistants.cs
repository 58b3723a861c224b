/*
 * Client side of a binary exchange with the server PC over a stream supplied by the caller. Each
 * request starts with a text opcode. Integers go as 8 big-endian bytes, and text as an 8-byte byte
 * count followed by UTF-8. Envoie sends a document with its SHA-256 hex fingerprint and reads back
 * OK plus the document id, or ERREUR plus a message. Lit requests a document and checks the bytes
 * against the fingerprint that follows them. DocumentsDistantsServeur reads and writes the same
 * layout through these internal helpers, so any change in order or encoding must be made on both
 * sides.
 */
namespace ZalriTix.Commun;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>Documents d'un projet envoyés et reçus sur le réseau du PC serveur.</summary>
public static class DocumentsDistants
{
    internal const string Envoi = "ENVOI";
    internal const string Lire = "LIRE";
    internal const string Ok = "OK";
    internal const string Erreur = "ERREUR";
    /// <summary>
    /// Chunk size of 64 KiB for writes and reads, and the step between progress calls.
    /// </summary>
    private const int Morceau = 64 * 1024;
    public const long TailleMaxi = 50L * 1024 * 1024;
    public const string MessageTypeInterdit = "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).";

    /// <summary>Les programmes, scripts et raccourcis ne vont pas sur un PC retransmis : refusés côté envoi et côté réception.</summary>
    public static bool TypeInterdit(string nom) => ExtensionsInterdites.Contains(Path.GetExtension((nom ?? "").Trim().TrimEnd('.', ' ')));

    /// <summary>
    /// Matched case-insensitively against the extension after trailing dots and spaces are trimmed,
    /// so "a.EXE. " is refused as ".EXE".
    /// </summary>
    private static readonly HashSet<string> ExtensionsInterdites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".msp", ".mst", ".scr", ".pif", ".cpl", ".dll", ".sys", ".drv", ".ocx",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ws", ".ps1", ".psm1", ".psd1", ".ps1xml", ".hta", ".jar",
        ".lnk", ".url", ".scf", ".reg", ".inf", ".msc", ".chm", ".application", ".appref-ms", ".gadget", ".vb", ".settingcontent-ms"
    };

    /// <summary>Envoie un fichier (idDocument=0 pour un nouveau) et rend l'identifiant du document.</summary>
    public static long Envoie(Func<Stream> ouvre, long idProjet, long idEtape, long idDocument, long auteur,
        string nom, byte[] donnees, Action<long, long>? progression = null)
    {
        using Stream s = ouvre();
        // The field order must match what the server's Recoit reads.
        EcritTexte(s, Envoi);
        EcritLong(s, idProjet);
        EcritLong(s, idEtape);
        EcritLong(s, idDocument);
        EcritLong(s, auteur);
        EcritTexte(s, nom);
        // The length goes before the data so the receiver can allocate once; the fingerprint also
        // precedes the bytes.
        EcritLong(s, donnees.Length);
        EcritTexte(s, Convert.ToHexString(SHA256.HashData(donnees)));
        for (int i = 0; i < donnees.Length; i += Morceau)
        {
            s.Write(donnees, i, Math.Min(Morceau, donnees.Length - i));
            // For 153600 bytes, the chunks start at 0, 65536 and 131072, and progress reports
            // 65536, 131072, then 153600.
            progression?.Invoke(Math.Min(i + Morceau, donnees.Length), donnees.Length);
        }
        // Flushed before waiting for the reply so that buffered bytes reach the server.
        s.Flush();
        string rep = LitTexte(s);
        // On ERREUR, a second text carries the server's message; any other reply is reported as
        // unrecognised.
        if (rep != Ok) throw new IOException(rep == Erreur ? LitTexte(s) : "Réponse non reconnue du PC serveur.");
        // The new id for an insert, or the same id echoed back for an update.
        return LitLong(s);
    }

    /// <summary>Rend le nom du fichier et son contenu : le contenu est vérifié à l'empreinte du PC serveur.</summary>
    public static (string Nom, byte[] Donnees) Lit(Func<Stream> ouvre, long idDocument, Action<long, long>? progression = null)
    {
        using Stream s = ouvre();
        EcritTexte(s, Lire);
        EcritLong(s, idDocument);
        s.Flush();
        string rep = LitTexte(s);
        if (rep != Ok) throw new IOException(rep == Erreur ? LitTexte(s) : "Réponse non reconnue du PC serveur.");
        string nom = LitTexte(s);
        long l = LitLong(s);
        // Negative lengths and lengths above 100 MiB are rejected before the buffer is allocated.
        if (l < 0 || l > TailleMaxi * 2) throw new IOException("Taille de document non valable.");
        byte[] d = new byte[l];
        int lu = 0;
        // Read may return fewer bytes than asked, so the loop runs until l bytes have arrived.
        while (lu < l)
        {
            // Lecture par morceaux bornés
            int n = s.Read(d, lu, (int)Math.Min(Morceau, l - lu));
            if (n <= 0) throw new IOException("La connexion a été coupée pendant la lecture du document.");
            lu += n;
            progression?.Invoke(lu, l);
        }
        // The fingerprint is read after the content and compared as hex, ignoring case.
        if (!string.Equals(LitTexte(s), Convert.ToHexString(SHA256.HashData(d)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Le document reçu est abîmé : réessayez.");
        return (nom, d);
    }

    internal static void EcritTexte(Stream s, string t)
    {
        // A null text is sent as an empty string with length 0.
        byte[] b = Encoding.UTF8.GetBytes(t ?? "");
        EcritLong(s, b.Length);
        s.Write(b, 0, b.Length);
    }

    internal static string LitTexte(Stream s)
    {
        long l = LitLong(s);
        // Text is capped at 8 KiB, so a bad length fails here instead of allocating a large
        // buffer.
        if (l < 0 || l > 8 * 1024) throw new IOException("Échange non reconnu.");
        byte[] b = new byte[l];
        LitTout(s, b, (int)l);
        return Encoding.UTF8.GetString(b);
    }

    internal static void EcritLong(Stream s, long v)
    {
        Span<byte> b = stackalloc byte[8];
        // For example, 5 is written as 00 00 00 00 00 00 00 05.
        BinaryPrimitives.WriteInt64BigEndian(b, v);
        s.Write(b);
    }

    internal static long LitLong(Stream s)
    {
        byte[] b = new byte[8];
        LitTout(s, b, 8);
        return BinaryPrimitives.ReadInt64BigEndian(b);
    }

    internal static void LitTout(Stream s, byte[] tampon, int longueur)
    {
        int lu = 0;
        // Loops until exactly longueur bytes are read; a return of 0 means the stream closed.
        while (lu < longueur)
        {
            int n = s.Read(tampon, lu, longueur - lu);
            if (n <= 0) throw new IOException("La connexion a été coupée.");
            lu += n;
        }
    }
}
