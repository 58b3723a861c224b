/*
 * Server-side counterpart of DocumentsDistants. Ouvre gives the caller a stream whose other end is
 * answered by a background thread. That thread reads the opcode and either stores a received
 * document in the Firebird DOCUMENT table or sends one back. Replies start with OK, or with ERREUR
 * followed by a message; an unknown opcode gets no reply. Each request gets a database connection
 * for the given idTel and is refused when none is returned. Exceptions in the thread are
 * swallowed, so the client only sees the stream close.
 */
namespace ZalriTix.Commun;

using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>Côté PC serveur : reçoit un document envoyé par un PC retransmis ou le lui renvoie, vers la table DOCUMENT.</summary>
public static class DocumentsDistantsServeur
{
    /// <summary>Paire de sockets locale : une tâche de fond répond sur un bout pour le PC donné, l'autre bout est rendu comme flux.</summary>
    public static Stream Ouvre(string idTel)
    {
        (System.Net.Sockets.Socket bout, System.Net.Sockets.Socket rep) = TunnelTelephone.PaireLocale();
        // One background thread per call; it cannot keep the process alive.
        new Thread(() =>
        {
            // ownsSocket makes disposing the stream close the socket, which ends the exchange for
            // the client.
            try { using NetworkStream s = new NetworkStream(rep, ownsSocket: true); Traite(s, idTel); } catch (Exception) { }
        }) { IsBackground = true, Name = "DocumentsDistants" }.Start();
        // The caller owns this stream and must dispose it.
        return new NetworkStream(bout, ownsSocket: true);
    }

    private static void Traite(Stream s, string idTel)
    {
        string op = DocumentsDistants.LitTexte(s);
        // Any other opcode writes nothing, so the client's next read fails with "La connexion a
        // été coupée.".
        if (op == DocumentsDistants.Envoi) Recoit(s, idTel);
        else if (op == DocumentsDistants.Lire) Envoie(s, idTel);
    }

    private static void Refuse(Stream s, string message)
    {
        DocumentsDistants.EcritTexte(s, DocumentsDistants.Erreur);
        DocumentsDistants.EcritTexte(s, message);
        s.Flush();
    }

    private static void Recoit(Stream s, string idTel)
    {
        // Fields are read in the exact order DocumentsDistants.Envoie writes them.
        long idProjet = DocumentsDistants.LitLong(s);
        long idEtape = DocumentsDistants.LitLong(s);
        long idDocument = DocumentsDistants.LitLong(s);
        long auteur = DocumentsDistants.LitLong(s);
        string nom = DocumentsDistants.LitTexte(s);
        long l = DocumentsDistants.LitLong(s);
        string empreinte = DocumentsDistants.LitTexte(s);
        // The size is checked after the header but before the content is read, with a limit of 50
        // MiB.
        if (l < 0 || l > DocumentsDistants.TailleMaxi) { Refuse(s, "Document trop gros."); return; }
        byte[] donnees = new byte[l];
        // The int cast cannot overflow because l has just been capped at 50 MiB.
        DocumentsDistants.LitTout(s, donnees, (int)l);
        string hex = Convert.ToHexString(SHA256.HashData(donnees));
        // The recomputed hex is what gets stored as EMPREINTE.
        if (!string.Equals(hex, empreinte, StringComparison.OrdinalIgnoreCase)) { Refuse(s, "Le document est arrivé abîmé : réessayez."); return; }
        // The name is truncated to 250 characters before the type check, so the check sees the
        // name that will be stored.
        if (nom.Length > 250) nom = nom.Substring(0, 250);
        if (DocumentsDistants.TypeInterdit(nom)) { Refuse(s, DocumentsDistants.MessageTypeInterdit); return; }

        using var c = Telephones.ConnexionDuTelephone(idTel);
        if (c == null) { Refuse(s, "Accès refusé par le PC serveur."); return; }

        // Author 0 is stored as NULL.
        object par = auteur != 0 ? auteur : DBNull.Value;
        // idDocument 0 means a new row; RETURNING supplies the generated id.
        if (idDocument == 0)
        {
            using var i = new FirebirdSql.Data.FirebirdClient.FbCommand(
                "INSERT INTO DOCUMENT (IDPROJET, IDETAPE, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) " +
                "VALUES (@C, @T, @N, @L, @E, @D, @P, @H) RETURNING IDDOCUMENT", c);
            i.Parameters.AddWithValue("@C", idProjet);
            // Step 0 is stored as NULL.
            i.Parameters.AddWithValue("@T", idEtape != 0 ? idEtape : DBNull.Value);
            i.Parameters.AddWithValue("@N", nom);
            i.Parameters.AddWithValue("@L", l);
            i.Parameters.AddWithValue("@E", hex);
            i.Parameters.AddWithValue("@D", donnees);
            i.Parameters.AddWithValue("@P", par);
            i.Parameters.AddWithValue("@H", DateTime.Now);
            idDocument = Convert.ToInt64(i.ExecuteScalar());
        }
        else
        {
            using var u = new FirebirdSql.Data.FirebirdClient.FbCommand(
                "UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I", c);
            u.Parameters.AddWithValue("@N", nom);
            u.Parameters.AddWithValue("@L", l);
            u.Parameters.AddWithValue("@E", hex);
            u.Parameters.AddWithValue("@D", donnees);
            u.Parameters.AddWithValue("@P", par);
            u.Parameters.AddWithValue("@H", DateTime.Now);
            u.Parameters.AddWithValue("@I", idDocument);
            // Zero updated rows means the row no longer exists, and the client gets an error
            // instead of OK.
            if (u.ExecuteNonQuery() == 0) { Refuse(s, "Ce document n'existe plus : il a dû être supprimé sur un autre poste."); return; }
        }
        // The id sent back is the new one for an insert or the requested one for an update.
        DocumentsDistants.EcritTexte(s, DocumentsDistants.Ok);
        DocumentsDistants.EcritLong(s, idDocument);
        s.Flush();
    }

    /// <summary>Lit la ligne du document demandé et renvoie nom, contenu et empreinte au PC retransmis.</summary>
    private static void Envoie(Stream s, string idTel)
    {
        long idDocument = DocumentsDistants.LitLong(s);
        using var c = Telephones.ConnexionDuTelephone(idTel);
        if (c == null) { Refuse(s, "Accès refusé par le PC serveur."); return; }
        string nom;
        byte[] d;
        using var q = new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT NOMFICHIER, CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", c);
        q.Parameters.AddWithValue("@I", idDocument);
        using var r = q.ExecuteReader();
        if (!r.Read()) { Refuse(s, "Ce document n'existe plus : il a dû être supprimé sur un autre poste."); return; }
        // A NULL name becomes "", and a NULL content becomes an empty array.
        nom = r.IsDBNull(0) ? "" : r.GetString(0);
        d = r.IsDBNull(1) ? Array.Empty<byte>() : (byte[])r.GetValue(1);
        // Forbidden types are refused on the way out as well as on receipt.
        if (DocumentsDistants.TypeInterdit(nom)) { Refuse(s, DocumentsDistants.MessageTypeInterdit); return; }
        // Written in the order Lit reads: OK, name, length, bytes, then the fingerprint.
        DocumentsDistants.EcritTexte(s, DocumentsDistants.Ok);
        DocumentsDistants.EcritTexte(s, nom);
        DocumentsDistants.EcritLong(s, d.Length);
        s.Write(d, 0, d.Length);
        DocumentsDistants.EcritTexte(s, Convert.ToHexString(SHA256.HashData(d)));
        s.Flush();
    }
}
