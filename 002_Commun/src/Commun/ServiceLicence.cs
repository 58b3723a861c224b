using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;

namespace ZalriTix.Commun;

/// <summary>
/// Le service Windows de licence du PC serveur (« SoftyGestProjetLicence », lancé par <c>/service</c>, installé
/// par <c>/installservice</c> et par l'installation du PC serveur).
/// <para>
/// Il écoute le port 3115 : une ligne reçue, la réponse rendue. Il répond aux postes du réseau (licence du PC
/// serveur, postes connectés, mot de passe du serveur Firebird), aux postes monoposte de ce PC (présence), aux
/// téléphones (appairage, connexion) et tient la liaison avec le relais d'accès à distance (voir RelaisPC),
/// qu'il démarre et arrête avec lui. Les postes le joignent par <see cref="AccesDistant.Cible"/> : en direct au
/// bureau, par le tunnel du relais à distance.
/// </para>
/// </summary>
public class ServiceLicence : ServiceBase
{
    public const string NomService = "SoftyGestProjetLicence";
    private const string NomAffiche = "SoftyGest Projet - service de licence";
    private const string Description = "Licences flottantes, mot de passe du serveur de données et accès à distance de SoftyGest Projet.";
    public const int Port = 3115;

    /// <summary>Demandes propres à ce service (les autres sont nommées par leurs classes).</summary>
    public const string EnteteMotDePasse = "TELRALOR-MDP";
    public const string EnteteCleInfo = "TELRALOR-RELAIS-CLEINFO";
    public const string EnteteCle = "TELRALOR-RELAIS-CLE";
    public const string EnteteRelais = "TELRALOR-RELAIS-ETAT";
    public const string EnteteCodes = "TELRALOR-RELAIS-CODES";
    private const string Relire = "RELIT";

    private TcpListener? _ecoute;

    public ServiceLicence()
    {
        ServiceName = NomService;
        CanStop = true;
    }

    // ------------------------------------------------------------------ Le service

    protected override void OnStart(string[] args)
    {
        TcpListener ecoute = new(IPAddress.Any, Port);
        ecoute.Start();
        _ecoute = ecoute;
        new Thread(() => Ecoute(ecoute)) { IsBackground = true, Name = "ServiceLicence" }.Start();
        RelaisPC.Demarre();
    }

    protected override void OnStop()
    {
        RelaisPC.Arrete();
        _ecoute?.Stop();
        _ecoute = null;
    }

    private static void Ecoute(TcpListener ecoute)
    {
        while (true)
        {
            TcpClient client;
            try { client = ecoute.AcceptTcpClient(); }
            catch (Exception) { return; }   // service arrêté
            new Thread(() => Traite(client)) { IsBackground = true, Name = "ServiceLicenceDemande" }.Start();
        }
    }

    private static void Traite(TcpClient client)
    {
        try
        {
            using (client)
            {
                client.ReceiveTimeout = 15000;
                client.SendTimeout = 15000;
                NetworkStream flux = client.GetStream();
                Repond(flux, TunnelTelephone.LitLigne(flux).Trim(), ((IPEndPoint)client.Client.RemoteEndPoint).Address);
            }
        }
        catch (Exception) { /* poste parti en route : la demande s'achève */ }
    }

    /// <summary>Une demande reçue du poste d'adresse <paramref name="poste"/> : la réponse est écrite sur le flux.</summary>
    public static void Repond(Stream flux, string ligne, IPAddress poste)
    {
        int espace = ligne.IndexOf(' ');
        string entete = espace < 0 ? ligne : ligne.Substring(0, espace);
        string arguments = espace < 0 ? "" : ligne.Substring(espace + 1).Trim();
        switch (entete)
        {
            case ProtocoleTelephone.EnteteAppairage:
                Telephones.RepondAppairage(flux, arguments);
                RelaisPC.Relit();   // un appareil vient peut-être de s'appairer
                break;
            case ProtocoleTelephone.EnteteConnexion:
                Telephones.RepondConnexion(flux, arguments);
                break;
            case PostesConnectes.EntetePostes:
                foreach (PostesConnectes.Poste p in Telephones.PostesTousDossiers())
                    TunnelTelephone.EcritLigne(flux, PostesConnectes.Ligne(p));
                TunnelTelephone.EcritLigne(flux, PostesConnectes.FinPostes);
                break;
            case PresenceMonoposte.Entete:
            case PresenceMonoposte.EnteteFin:
                PresenceMonoposte.Recoit(ligne);
                TunnelTelephone.EcritLigne(flux, "OK");
                break;
            case Licence.EnteteLicence:
                TunnelTelephone.EcritLigne(flux, Licence.CSVerifieCode1());
                break;
            case EnteteMotDePasse:
                // En clair : aux seuls postes du réseau local (les appareils à distance arrivent par le tunnel du relais, sur ce PC).
                TunnelTelephone.EcritLigne(flux, PosteDuReseauLocal(poste) ? MotDePasseServeur.Lit() : "");
                break;
            case EnteteCleInfo:
                (string cle, string fin, string refus) = RelaisPC.InfoCle();
                TunnelTelephone.EcritLigne(flux, cle == "" ? "AUCUNE" : refus != "" ? "REFUS|" + refus : "OK|" + fin);
                break;
            case EnteteCle:
                (bool ok, string message) = RelaisPC.TesteCle(arguments);
                TunnelTelephone.EcritLigne(flux, (ok ? "OK|" : "REFUS|") + message);
                break;
            case EnteteRelais:
                if (arguments == Relire) RelaisPC.Relit();
                TunnelTelephone.EcritLigne(flux, RelaisPC.Etat + "|" + RelaisPC.IdRelais);
                break;
            case EnteteCodes:
                RelaisPC.AnnonceCodes();
                TunnelTelephone.EcritLigne(flux, "OK");
                break;
            default:
                TunnelTelephone.EcritLigne(flux, ProtocoleTelephone.Refus);
                break;
        }
    }

    /// <summary>Ce PC, ou un poste d'un réseau d'une de ses cartes (même sous-réseau, ou adresse IPv6 locale).</summary>
    private static bool PosteDuReseauLocal(IPAddress poste)
    {
        if (poste.IsIPv4MappedToIPv6) poste = poste.MapToIPv4();
        if (IPAddress.IsLoopback(poste) || poste.IsIPv6LinkLocal || poste.IsIPv6SiteLocal) return true;
        byte[] p = poste.GetAddressBytes();
        if (poste.AddressFamily == AddressFamily.InterNetworkV6) return (p[0] & 0xFE) == 0xFC;   // adresse unique locale
        foreach (NetworkInterface carte in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (UnicastIPAddressInformation ua in carte.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                byte[] a = ua.Address.GetAddressBytes(), m = ua.IPv4Mask.GetAddressBytes();
                if (Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (p[i] & m[i]))) return true;
            }
        }
        return false;
    }

    // ------------------------------------------------------------------ Les demandes des postes

    /// <summary>
    /// Envoie une ligne au service de licence d'un PC (par le tunnel du relais en accès à distance) et rend la
    /// première ligne de sa réponse.
    /// </summary>
    public static string EnvoieLigne(string hote, string ligne)
    {
        var (cible, port) = AccesDistant.Cible(hote, Port);
        using TcpClient tcp = new();
        if (!tcp.ConnectAsync(cible, port).Wait(5000))
            throw new IOException("Le service de licence du PC serveur ne répond pas.");
        tcp.ReceiveTimeout = 30000;
        tcp.SendTimeout = 15000;
        using NetworkStream flux = tcp.GetStream();
        TunnelTelephone.EcritLigne(flux, ligne);
        return TunnelTelephone.LitLigne(flux).Trim();
    }

    /// <summary>Le mot de passe du serveur Firebird, donné par son service de licence ; "" sur refus ou sans réponse.</summary>
    public static string DemandeMotDePasse(string serveur)
    {
        try { return EnvoieLigne(serveur, EnteteMotDePasse); }
        catch (Exception) { return ""; }
    }

    /// <summary>Fait valider la clé d'accès distant par le relais, depuis le PC serveur : « OK|aaaammjj » ou « REFUS|motif » ; "" sans réponse.</summary>
    public static string ValideCleRelais(string serveur, string cle)
    {
        try { return EnvoieLigne(serveur, EnteteCle + " " + cle); }
        catch (Exception) { return ""; }
    }

    /// <summary>La clé d'accès distant du PC serveur : « OK|aaaammjj », « REFUS|motif » ou « AUCUNE » ; "" sans réponse.</summary>
    public static string InfoCleRelais(string serveur)
    {
        try { return EnvoieLigne(serveur, EnteteCleInfo); }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// L'état de la liaison du PC serveur avec le relais (voir RelaisPC.Etat), suivi de son identifiant chez le
    /// relais : « ETAT|identifiant » ou « ERREUR|motif|identifiant » ; "" sans réponse. Avec relire, le service
    /// relit d'abord l'accès à distance de ses dossiers.
    /// </summary>
    public static string DemandeRelais(string serveur, bool relire)
    {
        try { return EnvoieLigne(serveur, EnteteRelais + (relire ? " " + Relire : "")); }
        catch (Exception) { return ""; }
    }

    /// <summary>Un code d'appairage vient d'être créé : le PC serveur l'annonce au relais.</summary>
    public static void AnnonceCodesRelais(string serveur)
    {
        try { EnvoieLigne(serveur, EnteteCodes); }
        catch (Exception) { /* le code reste valable au bureau */ }
    }

    // ------------------------------------------------------------------ Installation (gestionnaire des services Windows)

    public static bool EstAdministrateur()
    {
        using WindowsIdentity identite = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Relance ce programme en administrateur (Windows demande l'autorisation) et attend qu'il ait fini.</summary>
    public static void RelanceEnAdministrateur(string mode)
    {
        ProcessStartInfo demarrage = new(Programme, Arguments(mode)) { UseShellExecute = true, Verb = "runas" };
        try
        {
            using Process? relance = Process.Start(demarrage);
            relance?.WaitForExit();
        }
        catch (Win32Exception) { /* autorisation refusée */ }
    }

    /// <summary>Le programme qui relance ce logiciel : lui-même, ou mono sous Mono (le logiciel en premier argument).</summary>
    internal static string Programme => Environment.ProcessPath!;

    internal static string Arguments(string mode) =>
        string.Equals(Environment.ProcessPath, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            ? mode : "\"" + Application.ExecutablePath + "\" " + mode;

    /// <summary>Installe le service (démarrage automatique), ouvre son port dans le pare-feu et le démarre.</summary>
    public static void Installe()
    {
        Desinstalle();   // une installation précédente, peut-être d'un autre emplacement, est remplacée
        var (code, sortie) = Commande("sc", "create " + NomService + " binPath= \"\\\"" + Application.ExecutablePath + "\\\" /service\""
            + " start= auto DisplayName= \"" + NomAffiche + "\"");
        if (code != 0) throw new InvalidOperationException("Le service de licence n'a pas pu être installé : " + sortie.Trim());
        Commande("sc", "description " + NomService + " \"" + Description + "\"");
        Commande("netsh", "advfirewall firewall add rule name=\"" + NomService + "\" dir=in action=allow protocol=TCP localport=" + Port);
        (code, sortie) = Commande("sc", "start " + NomService);
        if (code != 0) throw new InvalidOperationException("Le service de licence n'a pas pu démarrer : " + sortie.Trim());
    }

    /// <summary>Arrête et retire le service, et la règle du pare-feu.</summary>
    public static void Desinstalle()
    {
        if (Commande("sc", "stop " + NomService).Code == 0)
        {
            for (int i = 0; i < 60; i++)
            {
                var (code, sortie) = Commande("sc", "query " + NomService);
                if (code != 0 || sortie.Contains("STOPPED")) break;
                Thread.Sleep(500);
            }
        }
        Commande("sc", "delete " + NomService);
        Commande("netsh", "advfirewall firewall delete rule name=\"" + NomService + "\"");
    }

    private static (int Code, string Sortie) Commande(string programme, string arguments)
    {
        ProcessStartInfo demarrage = new(programme, arguments)
        {
            CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using Process process = Process.Start(demarrage)!;
        string sortie = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, sortie);
    }
}
