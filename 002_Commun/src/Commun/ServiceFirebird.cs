/*
 * Runs Firebird backup and restore through the native service manager functions loaded from
 * fbclient.dll in the embedded Firebird folder. Each public entry point parses the connection
 * string and attaches a service handle in the private constructor. It then starts one action
 * described by a parameter buffer built with Tampon, and loops on queries. Backup copies the
 * tagged stdout chunks into the caller's stream; restore answers the service's stdin requests with
 * chunks read from the caller's stream. Every native call clears the shared status vector first
 * and checks it afterwards, so server errors surface as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Sauvegarde / restauration Firebird par l'API des services (isc_service_*), appel direct de
/// fbclient.dll du dossier Firebird embarqué. La sauvegarde est lue en flux (stdout), la
/// restauration est alimentée en flux (stdin) ; le mode de restauration est passé en options.
/// </summary>
internal sealed class ServiceFirebird : IDisposable
{
    // isc_spb_*
    private const byte isc_spb_version = 2, isc_spb_current_version = 2;
    private const byte isc_spb_user_name = 28, isc_spb_password = 29;
    private const byte isc_spb_utf8_filename = 118;
    private const byte isc_spb_expected_db = 124;
    private const byte isc_action_svc_backup = 1, isc_action_svc_restore = 2;
    private const byte isc_spb_dbname = 106, isc_spb_options = 108;
    private const byte isc_spb_bkp_file = 5, isc_spb_bkp_keyholder = 16, isc_spb_bkp_crypt = 18;
    private const byte isc_spb_res_access_mode = 12, isc_spb_res_am_readwrite = 40;

    // informations de résultat
    private const byte isc_info_end = 1, isc_info_truncated = 2, isc_info_data_not_ready = 4;
    private const byte isc_info_svc_line = 62, isc_info_svc_to_eof = 63, isc_info_svc_stdin = 78;

    private const int TailleTampon = 8192;
    /// <summary>
    /// Each chunk sent carries a tag byte and a two-byte length, and the send length is passed as a
    /// short, so 32764 data bytes plus 3 header bytes reach exactly 32767.
    /// </summary>
    private const int TailleMaxEnvoi = 32764;   // longueur sur 16 bits, 3 octets d'en-tête

    /// <summary>Porte-clé et module de chiffrement transmis au service lors de la sauvegarde
    /// et de la restauration.</summary>
    public const string PorteCle = "TelralorCle";
    public const string ModuleCryptage = "TelralorCrypt";

    /// <summary>
    /// Filled once by Charge and shared by every instance; they stay null until the first
    /// construction, hence the null-forgiving operator at each call.
    /// </summary>
    private static ServiceAttach? _attach;
    private static ServiceStart? _start;
    private static ServiceQuery? _query;
    private static ServiceDetach? _detach;
    private static FbInterpret? _interpret;
    private static readonly object Verrou = new();

    /// <summary>
    /// Unmanaged status vector of 20 pointer-sized words owned by this instance, freed in Dispose
    /// or, if attaching fails, in the constructor.
    /// </summary>
    private readonly IntPtr _statut;
    /// <summary>
    /// Written by the attach call; zero means nothing was attached, which Dispose checks before
    /// detaching.
    /// </summary>
    private uint _handle;

    public static void Sauvegarde(string chaineConnexion, Stream sortie)
    {
        var cs = new FbConnectionStringBuilder(chaineConnexion);
        using var service = new ServiceFirebird(cs);
        var spb = new Tampon();
        spb.Octet(isc_action_svc_backup);
        spb.Texte2(isc_spb_dbname, cs.Database);
        spb.Texte2(isc_spb_bkp_file, "stdout");
        spb.Texte2(isc_spb_bkp_keyholder, PorteCle);
        spb.Entier(isc_spb_options, 0);
        service.Demarre(spb);

        // One request keeps asking for stdout content; a single reply may hold several tagged
        // chunks.
        byte[] demande = { isc_info_svc_to_eof };
        while (true)
        {
            byte[] reponse = service.Interroge(Array.Empty<byte>(), demande);
            int i = 0;
            while (true)
            {
                // Each item is a tag byte; a stdout chunk follows it with a little-endian 16-bit
                // length and the data. Example: 63, 0x10, 0x00 then 16 bytes gives n = 16, those
                // bytes go to sortie and i skips past them.
                byte t = reponse[i++];
                if (t == isc_info_end) return;
                // The rest of this reply is dropped and the outer loop queries again; the end tag
                // alone finishes the backup.
                if (t == isc_info_truncated || t == isc_info_data_not_ready) break;      // reponse incomplete : interrogation suivante
                if (t != isc_info_svc_to_eof) throw new InvalidOperationException("Sauvegarde Firebird : réponse inattendue du service (" + t + ").");
                int n = reponse[i] | (reponse[i + 1] << 8);
                i += 2;
                if (n > 0) sortie.Write(reponse, i, n);
                i += n;
            }
        }
    }

    /// <summary>
    /// mode is copied unchanged into the options item, so the caller chooses the restore flags.
    /// </summary>
    public static void Restaure(string chaineConnexion, Stream entree, int mode)
    {
        var cs = new FbConnectionStringBuilder(chaineConnexion);
        using var service = new ServiceFirebird(cs);
        var spb = new Tampon();
        spb.Octet(isc_action_svc_restore);
        spb.Texte2(isc_spb_bkp_file, "stdin");
        spb.Texte2(isc_spb_dbname, cs.Database);
        // The access mode is a bare pair of bytes with no length field.
        spb.Octet(isc_spb_res_access_mode);
        spb.Octet(isc_spb_res_am_readwrite);
        spb.Texte2(isc_spb_bkp_keyholder, PorteCle);
        spb.Texte2(isc_spb_bkp_crypt, ModuleCryptage);
        spb.Entier(isc_spb_options, mode);
        service.Demarre(spb);

        // Each query asks both how many bytes the service wants on stdin and for any pending
        // output line.
        byte[] demande = { isc_info_svc_stdin, isc_info_svc_line };
        var reponse = service.InterrogeListe(Array.Empty<byte>(), demande);
        // The first list item is read as the initial stdin request and capped at the send limit.
        int prevu = Math.Min((int)reponse[0], TailleMaxEnvoi);

        while (true)
        {
            byte[] envoi;
            // With nothing requested, an empty send only polls the service for its next state.
            if (prevu <= 0)
                envoi = Array.Empty<byte>();
            else
            {
                var tampon = new byte[prevu];
                int lu = LitAuPlus(entree, tampon, prevu);
                if (lu <= 0) envoi = new byte[] { isc_info_svc_line, 0, 0 };     // fin du fichier : une ligne vide le dit au service (sinon il attend la suite sans fin)
                else { envoi = new byte[3 + lu]; envoi[0] = isc_info_svc_line; envoi[1] = (byte)(lu & 0xFF); envoi[2] = (byte)(lu >> 8); Array.Copy(tampon, 0, envoi, 3, lu); }
            }
            reponse = service.InterrogeListe(envoi, demande);
            // A reply parsed into a single item ends the restore.
            if (reponse.Count == 1) return;
            prevu = Math.Min(reponse.OfType<int>().FirstOrDefault(), TailleMaxEnvoi);     // la taille demandée sur stdin (la liste tient aussi des lignes et des « pas prêt »)
        }
    }

    private ServiceFirebird(FbConnectionStringBuilder cs)
    {
        Charge();
        _statut = Marshal.AllocHGlobal(20 * IntPtr.Size);   // ISC_STATUS_ARRAY : 20 mots
        // Embedded mode names the service alone; otherwise host/port:service_mgr, with a host
        // containing ':' wrapped in brackets so the port separator stays unambiguous. Example:
        // localhost and port 3050 give localhost/3050:service_mgr.
        string nom = (cs.ServerType == FbServerType.Embedded ? "service_mgr" : ((cs.DataSource.Contains(':') ? "[" + cs.DataSource + "]" : cs.DataSource) + "/" + cs.Port + ":service_mgr"));
        var spb = new Tampon();
        spb.Octet(isc_spb_version);
        spb.Octet(isc_spb_current_version);
        spb.Octets1(isc_spb_utf8_filename, new byte[1]);            // noms de fichiers en UTF-8
        spb.Texte1(isc_spb_user_name, cs.UserID);
        spb.Texte1(isc_spb_password, cs.Password);
        spb.Texte1(isc_spb_expected_db, cs.Database);
        // The service name is sent as ASCII, while parameter values go out as UTF-8 through
        // Tampon.
        byte[] nomBrut = Encoding.ASCII.GetBytes(nom), spbBrut = spb.Octets();
        Efface();
        try
        {
            _attach!(_statut, (short)nomBrut.Length, nomBrut, ref _handle, (short)spbBrut.Length, spbBrut);
            Controle();
        }
        catch (Exception) { Marshal.FreeHGlobal(_statut); throw; }     // pas de Dispose sans objet construit
    }

    private void Demarre(Tampon spb)
    {
        byte[] brut = spb.Octets();
        // Clearing before each call keeps Controle from reporting a status left over from an
        // earlier call.
        Efface();
        _start!(_statut, ref _handle, IntPtr.Zero, (short)brut.Length, brut);
        Controle();
    }

    private byte[] Interroge(byte[] envoi, byte[] demande)
    {
        // The reply buffer has a fixed size; content that does not fit is marked truncated by the
        // service, and callers handle that tag.
        var reponse = new byte[TailleTampon];
        Efface();
        _query!(_statut, ref _handle, IntPtr.Zero, (short)envoi.Length, envoi, (short)demande.Length, demande, (short)reponse.Length, reponse);
        Controle();
        return reponse;
    }

    private List<object> InterrogeListe(byte[] envoi, byte[] demande)
    {
        var liste = new List<object>();
        byte[] reponse = Interroge(envoi, demande);
        int i = 0;
        while (true)
        {
            byte t = reponse[i++];
            if (t == isc_info_end) break;
            // The same query is issued again and parsing restarts at the start of the new buffer;
            // items already added stay in the list.
            if (t == isc_info_truncated) { reponse = Interroge(envoi, demande); i = 0; continue; }   // suite des données
            switch (t)
            {
                case isc_info_svc_line:
                    int n = reponse[i] | (reponse[i + 1] << 8);
                    i += 2;
                    if (n > 0) { liste.Add(Encoding.UTF8.GetString(reponse, i, n)); i += n; }
                    break;
                case isc_info_data_not_ready:
                    // typeof(void) marks a not-ready item, distinct from the string lines and the
                    // int stdin counts held in the same list.
                    liste.Add(typeof(void));
                    break;
                case isc_info_svc_stdin:
                    // Four-byte little-endian stdin request, stored boxed as an int.
                    liste.Add(reponse[i] | (reponse[i + 1] << 8) | (reponse[i + 2] << 16) | (reponse[i + 3] << 24));
                    i += 4;
                    break;
                default:
                    throw new InvalidOperationException("Restauration Firebird : réponse inattendue du service (" + t + ").");
            }
        }
        return liste;
    }

    public void Dispose()
    {
        // Detach runs only after a successful attach; the status memory is freed in both cases.
        if (_handle != 0) { Efface(); _detach!(_statut, ref _handle); }
        Marshal.FreeHGlobal(_statut);
    }

    private void Efface()
    {
        for (int i = 0; i < 20; i++) Marshal.WriteIntPtr(_statut, i * IntPtr.Size, IntPtr.Zero);
    }

    private void Controle()
    {
        // An error is reported only when the first word is 1 and the second is non-zero; any other
        // status means success.
        if (Marshal.ReadIntPtr(_statut, 0) != (IntPtr)1 || Marshal.ReadIntPtr(_statut, IntPtr.Size) == IntPtr.Zero) return;
        var sb = new StringBuilder();
        IntPtr p = _statut;
        var tampon = new byte[1024];
        int n;
        // fb_interpret advances p through the vector and yields one message per call, returning 0
        // when none remain; the messages are joined line by line.
        while ((n = _interpret!(tampon, (uint)tampon.Length, ref p)) > 0)
        {
            if (sb.Length > 0) sb.Append(Environment.NewLine);
            sb.Append(Encoding.UTF8.GetString(tampon, 0, n));
        }
        throw new InvalidOperationException(sb.Length > 0 ? sb.ToString() : "Erreur du service Firebird.");
    }

    private static void Charge()
    {
        lock (Verrou)
        {
            // Checked inside the lock so that only the first caller loads the library and resolves
            // the exports.
            if (_attach != null) return;
            string chemin = Path.Combine(Bdd.DossierFirebirdEmbarque, "fbclient.dll");
            // Charge runs before the status memory is allocated, so a missing DLL throws without
            // leaving memory to free.
            if (!File.Exists(chemin)) throw new FileNotFoundException("Fichier Firebird absent : " + chemin);
            IntPtr dll = NativeLibrary.Load(chemin);
            IntPtr Pointeur(string nom) => NativeLibrary.GetExport(dll, nom);
            _attach = Marshal.GetDelegateForFunctionPointer<ServiceAttach>(Pointeur("isc_service_attach"));
            _start = Marshal.GetDelegateForFunctionPointer<ServiceStart>(Pointeur("isc_service_start"));
            _query = Marshal.GetDelegateForFunctionPointer<ServiceQuery>(Pointeur("isc_service_query"));
            _detach = Marshal.GetDelegateForFunctionPointer<ServiceDetach>(Pointeur("isc_service_detach"));
            _interpret = Marshal.GetDelegateForFunctionPointer<FbInterpret>(Pointeur("fb_interpret"));
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops; a total below nombre happens
    /// only at the end of the stream.
    /// </summary>
    private static int LitAuPlus(Stream s, byte[] tampon, int nombre)
    {
        int cumul = 0;
        while (cumul < nombre)
        {
            int n = s.Read(tampon, cumul, nombre - cumul);
            if (n <= 0) break;
            cumul += n;
        }
        return cumul;
    }

    /// <summary>Constructeur de tampon service.</summary>
    private sealed class Tampon
    {
        private readonly MemoryStream _m = new MemoryStream();
        public void Octet(byte b) => _m.WriteByte(b);
        /// <summary>
        /// The length occupies one byte, so values passed here must be shorter than 256 bytes.
        /// </summary>
        public void Octets1(byte type, byte[] v) { _m.WriteByte(type); _m.WriteByte((byte)v.Length); _m.Write(v, 0, v.Length); }
        public void Texte1(byte type, string? v) => Octets1(type, Encoding.UTF8.GetBytes(v ?? ""));
        /// <summary>
        /// Same layout with a two-byte little-endian length, for values up to 65535 bytes.
        /// </summary>
        public void Texte2(byte type, string? v) { byte[] b = Encoding.UTF8.GetBytes(v ?? ""); _m.WriteByte(type); _m.WriteByte((byte)(b.Length & 0xFF)); _m.WriteByte((byte)(b.Length >> 8)); _m.Write(b, 0, b.Length); }
        /// <summary>
        /// The integer is written as four bytes in the machine's byte order.
        /// </summary>
        public void Entier(byte type, int v) { _m.WriteByte(type); _m.Write(BitConverter.GetBytes(v), 0, 4); }
        public byte[] Octets() => _m.ToArray();
    }

    // isc_service_attach(ISC_STATUS*, USHORT, char*, isc_svc_handle*, USHORT, char*) — stdcall
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ServiceAttach(IntPtr statut, short longueurNom, byte[] nom, ref uint handle, short longueurSpb, byte[] spb);
    // isc_service_start(ISC_STATUS*, isc_svc_handle*, ISC_STATUS*, USHORT, char*) — stdcall
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ServiceStart(IntPtr statut, ref uint handle, IntPtr reserve, short longueurSpb, byte[] spb);
    // isc_service_query(ISC_STATUS*, isc_svc_handle*, ISC_STATUS*, USHORT, char*, USHORT, char*, USHORT, char*) — stdcall
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ServiceQuery(IntPtr statut, ref uint handle, IntPtr reserve, short longueurEnvoi, byte[] envoi, short longueurDemande, byte[] demande, short longueurTampon, byte[] tampon);
    // isc_service_detach(ISC_STATUS*, isc_svc_handle*) — stdcall
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr ServiceDetach(IntPtr statut, ref uint handle);
    // fb_interpret(char*, unsigned, ISC_STATUS**) — stdcall
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int FbInterpret(byte[] tampon, uint longueur, ref IntPtr statut);
}
